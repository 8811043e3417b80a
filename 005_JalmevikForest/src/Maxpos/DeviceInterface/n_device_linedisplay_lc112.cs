/*
 * The display name LC112 maps here; with no overrides, it keeps the base no-op behaviour.
 */
namespace Jalmevik.Forest.Maxpos.DeviceInterface
{
    public class n_device_linedisplay_lc112 : n_device_linedisplay
    {
    }
}
