using WindowTop.Helpers;

namespace WindowTop.Managers.ActivationManagers.StoreActivationManager
{
    public static class StoreReader
    {
        /// <summary>
        /// Any packaged run counts as installed from the Store, so its licence is always asked of
        /// the Store.
        /// </summary>
        public static bool IsInstalledFromStore()
        {
            return UwpHelpers.IsRunningAsUwp();
        }
    }
}
