/*
 * Carries the trial start date back from TrialManager, along with a flag that is true when no
 * start date had been cached before the request.
 */
using System;

namespace WindowTop.Managers.ActivationManagers.Common.TrialManager.Entities
{
    public class RequestTrialResponse
    {
        public DateTime StartDate { get; set; }
        public bool JustStarted { get; set; }
    }
}
