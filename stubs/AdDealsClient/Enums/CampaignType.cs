// Stand-in for the AdDeals ad service client (not available): the campaign kinds the program asks for.
namespace WindowTop.Managers.AdDealsClient.Enums
{
    public enum CampaignType
    {
        InterstitialsAds
    }
}
