/*
 * Declares a bill header form that inherits all of w_bill_fath unchanged.
 */
using System.Windows.Forms;
using Jalmevik;

namespace Jalmevik.Forest.Smart
{
    public class w_bill_label : w_bill_fath
    {
        
        public w_bill_label()
        {
            
        }
    }
}
