// Stand-in of the Yandex Mobile Ads plug-in: AdPosition, where a banner is placed on the screen.
// No ad ever loads in the stand-in.
namespace YandexMobileAds.Base
{
    public enum AdPosition
    {
        TopLeft,
        TopCenter,
        TopRight,
        BottomCenter
    }
}
