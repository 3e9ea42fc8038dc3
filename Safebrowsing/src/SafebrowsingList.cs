using System;
using System.Collections.Generic;

namespace Safebrowsing
{
    /// <summary>
    /// Represents list of Safebrowsing restrictions
    /// </summary>
    public class SafebrowsingList
    {
        /// <summary>
        /// Unique list id.
        /// </summary>
        public int ListId { get; private set; }

        /// <summary>
        /// String representation of list name, which is used as parameter in update requests.
        /// </summary>
        public string Name { get; private set; }

        /// <summary>
        /// If specified, specific API service paths will be used 
        /// instead of default service paths from Safebrowsing instnace
        /// </summary>
        internal SafebrowsingApiServicePoint ApiServicePoint { get; private set; }

        /// <summary>
        /// Process-wide registry shared by the predefined lists and any list built through the
        /// public constructor. Entries are never removed, so a listId stays taken for the life of
        /// the AppDomain.
        /// </summary>
        private static readonly List<SafebrowsingList> REGISTERED_LISTS = 
            new List<SafebrowsingList>();

        /// <summary>
        /// Initializes SafebrowsingList instance for the predefined lists, 
        /// which are stored as static variables and accessed from outside.
        /// </summary>
        /// <param name="listId">List unique identifier</param>
        /// <param name="listName">List name parameter for update requests.</param>
        private SafebrowsingList(int listId, string listName)
            : this(listId, listName, null)
        {
        }

        /// <summary>
        /// Initializes SafebrowsingList instance. This constructor is public 
        /// so that user can create his own SafebrowsingList. 
        /// </summary>
        /// <param name="listId">List unique identifier</param>
        /// <param name="listName">List name parameter for update requests.</param>
        /// <param name="apiServicePoint">List specific API service points.</param>
        public SafebrowsingList(int listId, string listName, SafebrowsingApiServicePoint apiServicePoint)
        {
            // Properties are assigned before the duplicate check, but the instance is only added
            // to the registry if no existing list has the same ListId.
            ListId = listId;
            Name = listName;            
            ApiServicePoint = apiServicePoint;

            // Only ListId must be unique; two lists may share a Name, and then GetListByName
            // returns the one registered first.
            foreach (var registeredList in REGISTERED_LISTS)
            {
                if (registeredList.ListId == listId)
                {
                    throw new ApplicationException("List with this listId is already registered");
                }
            }

            REGISTERED_LISTS.Add(this);
        }

        /// <summary>
        /// Gets Safebrowsing phishing list
        /// </summary>
        public static SafebrowsingList PhishingList { get; private set; }

        /// <summary>
        /// Get Safebrowsing malware list
        /// </summary>
        public static SafebrowsingList MalwareList { get; private set; }

        /// <summary>
        /// Runs before any static member or constructor of this class is used, so ids 1 and 2 are
        /// always taken before a user list is created. Creating a user list with id 1 or 2 throws.
        /// </summary>
        static SafebrowsingList()
        {
            PhishingList = new SafebrowsingList(1, "googpub-phish-shavar");
            MalwareList = new SafebrowsingList(2, "goog-malware-shavar");
        }

        /// <summary>
        /// Gets SafebrowsingList instance by its name.
        /// </summary>
        /// <param name="listName">List name to find.</param>
        /// <returns>SafebrowsingList instance with specified name or null if list is not found.</returns>
        public static SafebrowsingList GetListByName(string listName)
        {
            // Ordinal, case-sensitive comparison; a null listName matches only a list whose Name
            // is null.
            foreach (var list in REGISTERED_LISTS)
            {
                if (list.Name == listName)
                {
                    return list;
                }
            }

            return null;
        }

        /// <summary>
        /// Gets SafebrowsingList instance by its id.
        /// </summary>
        /// <param name="listId">List id to find.</param>
        /// <returns>Safebrowsing instance with specified id or null if list is not found.</returns>
        public static SafebrowsingList GetListById(int listId)
        {
            foreach (var list in REGISTERED_LISTS)
            {
                if (list.ListId == listId)
                {
                    return list;
                }
            }

            return null;
        }

        public override string ToString()
        {
            return Name;
        }
    }
}
