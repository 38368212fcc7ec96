// Stand-in for the AdDeals ad service client (not available): one ad as the service describes it.
namespace WindowTop.Managers.AdDealsClient.Models
{
    public class AdDisplayResponseItem
    {
        public string AdWebUrl { get; set; }
    }
}
