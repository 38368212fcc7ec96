/*
 * Carries the outcome of LoadActivationStateAsync back to its caller: whether loading finished,
 * whether activation state changed, and any failure text from the server.
 */
namespace WindowTop.Managers.ActivationManagers
{
    public class LoadActivationStateResult
    {
        public LoadActivationStateResult()
        {
        }

        public LoadActivationStateResult(bool isActivationLoaded, string loadingFailureMessage, bool isActivationStateChanged = false)
        {
            IsActivationLoaded = isActivationLoaded;
            LoadingFailureMessage = loadingFailureMessage;
            IsActivationStateChanged = isActivationStateChanged;
        }

        public bool IsActivationLoaded { get; set; }

        public string LoadingFailureMessage { get; set; }

        public bool IsActivationStateChanged { get; set; }
    }
}
