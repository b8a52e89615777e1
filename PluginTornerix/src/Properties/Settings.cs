/*
 * Per-user application settings held in one shared, synchronized instance reached through Default.
 * LockService is read and written through the indexer under its own name.
 */
namespace Plugin_Tornerix.Properties
{
    /// <summary>
    /// The plug-in's settings; LockService true stops every pass over the queue.
    /// </summary>
    public sealed partial class Settings : global::System.Configuration.ApplicationSettingsBase
    {
        /// <summary>
        /// Synchronized wraps the instance so that access from several threads is serialized.
        /// </summary>
        private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));

        public static Settings Default
        {
            get { return defaultInstance; }
        }

        /// <summary>
        /// User-scoped with default False: a value changed at run time outlasts the process only
        /// after Save, which this class never calls.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool LockService
        {
            get { return ((bool)(this["LockService"])); }
            set { this["LockService"] = value; }
        }
    }
}
