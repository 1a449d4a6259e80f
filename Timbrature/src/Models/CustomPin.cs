/*
 * Map pin with an added integer Raggio value.
 */
using Xamarin.Forms.Maps;

namespace Timbrature.Models
{
    public class CustomPin : Pin
    {
        public int Raggio { get; set; }
    }
}
