/*
 * Serial display driven entirely by n_device_linedisplay_comm; it only sets the port speed to 2400
 * baud before Open uses it.
 */
namespace Jalmevik.Forest.Maxpos.DeviceInterface
{
    public class n_device_linedisplay_pdvf8n : n_device_linedisplay_comm
    {
			#region 构造函数
			public n_device_linedisplay_pdvf8n()
				: base()
			{
					baud = 2400;
			}
			#endregion
    }
}
