/*
 * Gives settings groups a helper that stores a new property value and saves settings only when
 * that value differs from the current one.
 */
namespace WindowTop
{

    public class SettingsSection
    {
        #region Properties

        protected void SetValue<T>(T value, ref T propertyValue)
        {
            // A null value becomes a default instance of T if one can be created, and otherwise
            // stays null.
            if (value == null)
                try { value = System.Activator.CreateInstance<T>(); } catch { }

            if (value == null && propertyValue == null || (!(propertyValue == null) && propertyValue.Equals(value)))
                return;

            propertyValue = value;
            Settings.Save();
        }

        #endregion Properties
        private Logging.Logger2 log = new Logging.Logger2("CV2AL");
    }

}
