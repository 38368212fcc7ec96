namespace WindowTop.Managers.ActivationManagers
{
    public class LoadActivationStateResult
    {
        public bool IsActivationLoaded { get; set; }

        public string LoadingFailureMessage { get; set; }

        public bool IsActivationStateChanged { get; set; }
    }
}
