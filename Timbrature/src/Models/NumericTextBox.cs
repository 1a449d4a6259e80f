/*
 * An Entry whose constructor selects the numeric keyboard.
 */
using Xamarin.Forms;

namespace Timbrature.Models
{
    public class NumericTextBox : Entry
    {
       
		public NumericTextBox() {
            Keyboard = Keyboard.Numeric;	
        }
        
    }
}
