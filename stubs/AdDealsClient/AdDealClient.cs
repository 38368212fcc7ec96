// Stand-in for the AdDeals ad service client (not available): it has no ads to give.
using System.Collections.Generic;
using System.Threading.Tasks;
using WindowTop.Managers.AdDealsClient.Enums;
using WindowTop.Managers.AdDealsClient.Models;

namespace WindowTop.Managers.AdDealsClient
{
    public class AdDealClient
    {
        public Task<List<AdDisplayResponseItem>> GetWebAdsAsync(CampaignType campaignType, AdFormat adFormat, bool option)
        {
            return Task.FromResult(new List<AdDisplayResponseItem>());
        }
    }
}
