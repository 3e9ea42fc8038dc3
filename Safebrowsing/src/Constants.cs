#region

using System;

#endregion

namespace Safebrowsing
{
    internal static class Constants
    {
        #region Constants

        public const string DATA_REQUEST_URL = "http://safebrowsing.clients.google.com/safebrowsing/downloads?client=api&apikey={0}&appver={1}&pver={2}";
        public const string GET_HASH_REQUEST_URL = "http://safebrowsing.clients.google.com/safebrowsing/gethash?client=api&apikey={0}&appver={1}&pver={2}";
        public const string API_VERSION = "2.2";
        public const string SCHEMA_VERSION = "3.1";
        public const string PROTOCOL = "http";
        public const char LF = '\n';
        /// <summary>
        /// Each MARK_ value is a line prefix in the update protocol. Parsing in DataResponse
        /// matches on these exact strings.
        /// </summary>
        public const string MARK_SIZE = "s;";
        public const string MARK_MIN_DELAY = "n:";
        public const string MARK_LIST_NAME = "i:";
        public const string MARK_REDIRECT_URL = "u:";
        public const string MARK_ADDDEL = "ad:";
        public const string MARK_SUBDEL = "sd:";
        public const string MARK_ADDCHUNK = "a:";
        public const string MARK_SUBCHUNK = "s:";
        /// <summary>
        /// Matched as a whole-line prefix. When seen, the rest of the response is ignored.
        /// </summary>
        public const string MARK_RESET = "r:pleasereset";

        /// <summary>
        /// Время в миллисекундах, в течении которого можно ждать освобождения семафора на запись в БД, прежде чем будет выброшена ошибка. Создавался для отладки.
        /// </summary>
        public const int DB_WRITE_TIMEOUT = 60000;
        /// <summary>
        /// DB_READ_TIMEOUT has no stated unit here, unlike the write timeout above.
        /// </summary>
        public const int DB_READ_TIMEOUT = 25;

        /// <summary>
        /// Период в миллисекундах для обслуживания БД (проверки и т.д.)
        /// </summary>
        public const int DB_MAINTENANCE_TIMER_PERIOD = 30 * 60 * 1000;

        /// <summary>
        /// Максимальное время жизни данных, после которого они будут перезагружены на сервере.
        /// </summary>
        public static readonly TimeSpan MAX_AGE_OF_DATA = new TimeSpan(0, 45, 0);

        /// <summary>
        /// Время простоя перед выполнением Vacuum 
        /// </summary>
        public static readonly TimeSpan IDLE_TIME_BEFORE_VACUUM = new TimeSpan(0, 15, 0);
        /// <summary>
        /// Время простоя перед выполнением Reindex 
        /// </summary>
        public static readonly TimeSpan IDLE_TIME_BEFORE_REINDEX = new TimeSpan(0, 15, 0);
        /// <summary>
        /// Period between vacuums
        /// </summary>
        public static readonly TimeSpan VACUUM_PERIOD = new TimeSpan(7, 0, 0, 0);
        /// <summary>
        /// Period between reindexes
        /// </summary>
        public static readonly TimeSpan REINDEX_PERIOD = new TimeSpan(7, 0, 0, 0);

        #endregion
    }
}
