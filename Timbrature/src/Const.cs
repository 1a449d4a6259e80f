/*
 * Holds app-wide constants: a web service name and the main theme color.
 */
using System;
using Xamarin.Forms;

namespace Timbrature
{
    public class Const
    {
        public const String WS_AUTENTICA = "autentica";
        public static Color mainColor = Color.FromHex("#222222");
    }
}
