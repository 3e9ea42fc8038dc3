namespace Safebrowsing.Properties {
    /// <summary>
    ///   A strongly-typed resource class, for looking up localized strings, etc.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal class Resources {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal Resources() {
        }
        
        /// <summary>
        ///   Returns the cached ResourceManager instance used by this class.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("Safebrowsing.Properties.Resources", typeof(Resources).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        /// <summary>
        ///   Overrides the current thread's CurrentUICulture property for all
        ///   resource lookups using this strongly typed resource class.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }
        
        internal static string createdb {
            get {
                return ResourceManager.GetString("createdb", resourceCulture);
            }
        }
        
        internal static string Sql_DeleteAddChunk {
            get {
                return ResourceManager.GetString("Sql_DeleteAddChunk", resourceCulture);
            }
        }
        
        internal static string Sql_DeleteSubChunk {
            get {
                return ResourceManager.GetString("Sql_DeleteSubChunk", resourceCulture);
            }
        }
        
        internal static string Sql_InsertList {
            get {
                return ResourceManager.GetString("Sql_InsertList", resourceCulture);
            }
        }
        
        internal static string Sql_SaveAddChunk {
            get {
                return ResourceManager.GetString("Sql_SaveAddChunk", resourceCulture);
            }
        }
        
        internal static string Sql_SaveAddChunkData {
            get {
                return ResourceManager.GetString("Sql_SaveAddChunkData", resourceCulture);
            }
        }
        
        internal static string Sql_SaveAddChunkDataPrefix {
            get {
                return ResourceManager.GetString("Sql_SaveAddChunkDataPrefix", resourceCulture);
            }
        }
        
        internal static string Sql_SaveHash {
            get {
                return ResourceManager.GetString("Sql_SaveHash", resourceCulture);
            }
        }
        
        internal static string Sql_SaveHashPrefixNull {
            get {
                return ResourceManager.GetString("Sql_SaveHashPrefixNull", resourceCulture);
            }
        }
        
        internal static string Sql_SaveList {
            get {
                return ResourceManager.GetString("Sql_SaveList", resourceCulture);
            }
        }
        
        internal static string Sql_SaveSubChunk {
            get {
                return ResourceManager.GetString("Sql_SaveSubChunk", resourceCulture);
            }
        }
        
        internal static string Sql_SaveSubChunkDataHostKey {
            get {
                return ResourceManager.GetString("Sql_SaveSubChunkDataHostKey", resourceCulture);
            }
        }
        
        internal static string Sql_SaveSubChunkDataPrefix {
            get {
                return ResourceManager.GetString("Sql_SaveSubChunkDataPrefix", resourceCulture);
            }
        }
        
        internal static string Sql_SelectAddChunksNumbers {
            get {
                return ResourceManager.GetString("Sql_SelectAddChunksNumbers", resourceCulture);
            }
        }
        
        internal static string Sql_SelectListTimeUpdated {
            get {
                return ResourceManager.GetString("Sql_SelectListTimeUpdated", resourceCulture);
            }
        }
        
        internal static string Sql_SelectStatus {
            get {
                return ResourceManager.GetString("Sql_SelectStatus", resourceCulture);
            }
        }
        
        internal static string Sql_SelectSubChunksNumbers {
            get {
                return ResourceManager.GetString("Sql_SelectSubChunksNumbers", resourceCulture);
            }
        }
        
        internal static string Sql_SelectUrlHashEntries {
            get {
                return ResourceManager.GetString("Sql_SelectUrlHashEntries", resourceCulture);
            }
        }
        
        internal static string Sql_SelectUrlHashEntriesWithListId {
            get {
                return ResourceManager.GetString("Sql_SelectUrlHashEntriesWithListId", resourceCulture);
            }
        }
        
        internal static string Sql_UpdateStatusLastReindexTime {
            get {
                return ResourceManager.GetString("Sql_UpdateStatusLastReindexTime", resourceCulture);
            }
        }
        
        internal static string Sql_UpdateStatusLastVacuumTime {
            get {
                return ResourceManager.GetString("Sql_UpdateStatusLastVacuumTime", resourceCulture);
            }
        }
        
        internal static string update_3_0_3_1 {
            get {
                return ResourceManager.GetString("update_3_0_3_1", resourceCulture);
            }
        }
    }
}
