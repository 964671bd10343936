namespace IxlaLia.My.Resources
{
    /// <summary>
    ///   A strongly-typed resource class, for looking up localized strings, etc.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "16.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    internal static class MELRADEXText
    {

        private static global::System.Resources.ResourceManager resourceMan;

        private static global::System.Globalization.CultureInfo resourceCulture;

        /// <summary>
        ///   Returns the cached ResourceManager instance used by this class.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Resources.ResourceManager ResourceManager
        {
            get
            {
                if (object.ReferenceEquals(resourceMan, null))
                {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("IxlaLia.MELRADEXText", typeof(MELRADEXText).Assembly);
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
        internal static global::System.Globalization.CultureInfo Culture
        {
            get
            {
                return resourceCulture;
            }
            set
            {
                resourceCulture = value;
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to One or more parameters are incorrect.
        ///.
        /// </summary>
        internal static string _112
        {
            get
            {
                return ResourceManager.GetString("112", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Insufficient memory to continue executing the program..
        /// </summary>
        internal static string _2046
        {
            get
            {
                return ResourceManager.GetString("2046", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to The connection is busy with results for another operation. No data of any kind, including output parameters, return codes, error information, or warning messages, can be retrieved while this operation is executing..
        /// </summary>
        internal static string _2933
        {
            get
            {
                return ResourceManager.GetString("2933", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to The connection is broken and recovery is not possible.  The connection is marked by the server as unrecoverable.  No attempt was made to restore the connection.
        ///.  This happens when the database is shut down during a data fetch operation.  Result data must be sent in its entirety before using the database connection again. Data should already be flushed out of the stream but it seems necessary to ensure a data adapter fill may be used again on the database connection.
        /// </summary>
        internal static string _2934
        {
            get
            {
                return ResourceManager.GetString("2934", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to A severe data error has occurred. The application will halt processing to prevent database or data corruption..
        /// </summary>
        internal static string _4128
        {
            get
            {
                return ResourceManager.GetString("4128", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to A severe database error has occurred. The application will halt processing to prevent database or data corruption..
        /// </summary>
        internal static string _4129
        {
            get
            {
                return ResourceManager.GetString("4129", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to MELRADEX error message 7036 (formerly 781 in VB) is displayed to the user.. This msg_id is aliased to .coreMSG_SECURITY_ErrInfoCF. . {0}.
        /// </summary>
        internal static string _7036
        {
            get
            {
                return ResourceManager.GetString("7036", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to MELRADEX error message 7037 (formerly 782 in VB) is displayed to the user.. This msg_id is aliased to .coreMSG_SECURITY_ErrInfo. . {0}.
        /// </summary>
        internal static string _7037
        {
            get
            {
                return ResourceManager.GetString("7037", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Database missing or corrupt. Please restore or reinstall from media dated {0}. in VCAL as coreMSG_DATABASE_FILEMISSING.
        /// </summary>
        internal static string _7038
        {
            get
            {
                return ResourceManager.GetString("7038", resourceCulture);
            }
        }
    }
}
