using CommunityToolkit.Mvvm.ComponentModel;

namespace DraneRo.Services
{
    /// <summary>
    /// اطلاعات دستگاه (ID سخت‌افزاری و شماره پورت)
    /// </summary>
    public record DeviceInfo(string ComPort, string PnpDeviceId);
}
