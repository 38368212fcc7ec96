// Stand-in for the AdDeals ad service client (not available): the ad formats the program asks for.
namespace WindowTop.Managers.AdDealsClient.Enums
{
    public enum AdFormat
    {
        DesktopWidgetAd
    }
}
