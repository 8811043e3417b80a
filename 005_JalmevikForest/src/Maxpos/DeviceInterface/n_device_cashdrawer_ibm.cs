/*
 * Subclass that GetDevice returns for "IBM"; it adds nothing, so it behaves like the base.
 */
namespace Jalmevik.Forest.Maxpos.DeviceInterface
{
    public class n_device_cashdrawer_ibm : n_device_cashdrawer
    {

    }
}
