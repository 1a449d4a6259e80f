// The phone's screen: prints what the app shows (page, toolbar, views, popups, dialogs, alerts) and finds the views the
// user's fingers touch, activating them as the Android renderers do. Runs on the main thread.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Text;
using Android.App;
using MotionEvent = Android.Views.MotionEvent;
using Syncfusion.SfSchedule.XForms;
using Xamarin.Forms;
using Xamarin.Forms.Maps;
using Platform = Xamarin.Forms.Platform.Android.Platform;

namespace Phone
{
    static class Screen
    {
        sealed class Item
        {
            internal Element Element;
            internal int Depth;
            internal string Raw, Name, Value;
        }

        static readonly Dictionary<Color, string> ColorNames = typeof(Color).GetFields(BindingFlags.Public | BindingFlags.Static)
            .Where(f => f.FieldType == typeof(Color)).GroupBy(f => (Color)f.GetValue(null)).ToDictionary(g => g.Key, g => g.First().Name);

        internal static string Render()
        {
            if (SystemServer.SystemScreen != null)
                return "system screen: " + SystemServer.SystemScreen + " (back returns to the app)";
            if (SystemServer.Activity == null || Platform.Shown == null)
                return "home screen (the app is not on screen)";
            var sb = new StringBuilder();
            // Xamarin.Forms.Platform.Android.Platform has no static Shown, Popups, Alerts or Title
            // members. Here they give the page, the popups and the alerts that are on screen.
            var page = Platform.Shown;
            sb.Append("page: " + Platform.Title(page) + "\n");
            if (NavigationPage.GetTitleView(page) is View title)
                sb.Append("title bar: " + string.Join(", ", Collect(title).Select(Line).Select(l => l.Trim())) + "\n");
            var toolbar = Toolbar(page).ToList();
            if (toolbar.Count > 0)
                sb.Append("toolbar: " + string.Join(", ", toolbar.Select(Line)) + "\n");
            Append(sb, Collect(page), 1);
            foreach (var popup in Platform.Popups)
            {
                sb.Append("popup: " + Platform.Title(popup) + "\n");
                Append(sb, Collect(popup), 1);
            }
            foreach (var dialog in SystemServer.Dialogs)
            {
                sb.Append("dialog:\n");
                Append(sb, Collect(dialog.Dialog.Content?.Element), 1);
            }
            foreach (var alert in Platform.Alerts)
                sb.Append("alert: " + Platform.Describe(alert) + "\n");
            return sb.ToString().TrimEnd('\n');
        }

        static void Append(StringBuilder sb, List<Item> items, int indent)
        {
            foreach (var i in items)
                sb.Append(new string(' ', 2 * (indent + i.Depth)) + Line(i) + "\n");
        }

        static string Line(Item i) => i.Element.GetType().Name + (i.Name != null ? " " + i.Name : "") + (i.Value != null ? ": " + i.Value : "");

        static IEnumerable<Item> Toolbar(Page page)
        {
            var items = page.ToolbarItems.AsEnumerable();
            if (Platform.Root is NavigationPage nav && nav != page)
                items = nav.ToolbarItems.Concat(items);
            return items.OrderBy(t => t.Order == ToolbarItemOrder.Secondary).ThenBy(t => t.Priority).Select(t => new Item
            {
                Element = t,
                Raw = t.StyleId,
                Name = t.StyleId,
                Value = t.Text + (t.Order == ToolbarItemOrder.Secondary ? " (menu)" : "") + (t.IsEnabled ? "" : " (disabled)")
            });
        }

        // The visible views under root, in screen order; names repeated among them become NAME#1, NAME#2...
        static List<Item> Collect(Element root)
        {
            var items = new List<Item>();
            if (root != null)
                Walk(root, 0, items, root);
            foreach (var g in items.Where(i => i.Raw != null).GroupBy(i => i.Raw).Where(g => g.Count() > 1))
            {
                int n = 0;
                foreach (var i in g)
                    i.Name = g.Key + "#" + ++n;
            }
            return items;
        }

        static void Walk(Element e, int depth, List<Item> items, Element root)
        {
            if (e is VisualElement v && !v.IsVisible)
                return;
            if (e is Page p && e != root || !(e is VisualElement) || (e.Parent is Page owner && NavigationPage.GetTitleView(owner) == e && e != root))
                return;
            var children = ((IElementController)e).LogicalChildren;
            bool container = e is Page || e is Layout || e is ContentView || e is ScrollView;
            bool custom = e.GetType().Assembly != typeof(View).Assembly && !(e is Page);
            var value = Value(e);
            if (e != root && (value != null || !container || e.StyleId != null || custom))
            {
                items.Add(new Item { Element = e, Depth = depth, Raw = e.StyleId, Name = e.StyleId, Value = value });
                if (container)
                    depth++;
            }
            foreach (var c in children)
                Walk(c, depth, items, root);
        }

        static string Value(Element e)
        {
            var v = (VisualElement)e;
            string value = e switch
            {
                Label l => l.FormattedText?.ToString() ?? l.Text ?? "",
                Button b => !string.IsNullOrEmpty(b.Text) ? b.Text : Image(b.ImageSource),
                ImageButton ib => Image(ib.Source),
                Image im => Image(im.Source),
                InputView i => "\"" + i.Text + "\"" + (string.IsNullOrEmpty(i.Text) && i.Placeholder != null ? " (placeholder \"" + i.Placeholder + "\")" : ""),
                CheckBox c => c.IsChecked ? "[x]" : "[ ]",
                ActivityIndicator a => a.IsRunning ? "running" : "stopped",
                Map m => MapText(m),
                _ => null
            };
            var flags = (v.BackgroundColor != Color.Default && !(e is Layout || e is ContentView || e is ScrollView) ? " bg=" + ColorName(v.BackgroundColor) : "")
                + (!v.IsEnabled ? " (disabled)" : "") + (Tappable(e) ? " [tap]" : "");
            return value == null && flags.Length == 0 ? null : (value ?? "") + flags;
        }

        static bool Tappable(Element e) => e is View view && view.GestureRecognizers.OfType<TapGestureRecognizer>().Any();

        static string Image(ImageSource source) => source is FileImageSource f ? "[image " + f.File + "]" : source == null ? "" : "[image]";

        static string ColorName(Color c) => ColorNames.TryGetValue(c, out var n) ? n : c.ToHex();

        static string MapText(Map m)
        {
            var text = "pins: " + (m.Pins.Count == 0 ? "none" : string.Join(", ", m.Pins.Select(p => FormattableString.Invariant($"{p.Label} ({p.Position.Latitude}, {p.Position.Longitude})"))));
            var circle = m.GetType().GetProperty("Circle")?.GetValue(m);
            if (circle != null && circle.GetType().GetProperty("Position")?.GetValue(circle) is Position c)
                text += FormattableString.Invariant($"; circle ({c.Latitude}, {c.Longitude}) radius {circle.GetType().GetProperty("Radius")?.GetValue(circle)}");
            return text;
        }

        // What the fingers can reach: the top popup, else the page and its toolbar; alerts and dialogs cover them.
        static List<Item> Reachable(out string blocked)
        {
            blocked = SystemServer.SystemScreen != null ? "a system screen is open (back returns to the app)"
                : SystemServer.Activity == null || Platform.Shown == null ? "the app is not on screen"
                : Platform.Alerts.Count > 0 ? "an alert is open: answer it"
                : SystemServer.Dialogs.Count > 0 ? "a dialog covers the screen"
                : null;
            if (blocked != null)
                return null;
            if (Platform.Popups.Count > 0)
                return Collect(Platform.Popups[Platform.Popups.Count - 1]);
            return Toolbar(Platform.Shown).Concat(Collect(Platform.Shown)).ToList();
        }

        static Item Find(List<Item> items, string key, Func<Element, bool> accept)
        {
            items = items.Where(i => accept(i.Element)).ToList();
            string Text(Element e) => (e switch { Button b => b.Text, Label l => l.Text, ToolbarItem t => t.Text, _ => null })?.Trim();
            key = key.Trim();
            var slash = key.IndexOf('/');
            return items.FirstOrDefault(i => i.Name == key)
                ?? items.FirstOrDefault(i => i.Raw == key)
                ?? (slash > 0 ? items.FirstOrDefault(i => i.Raw == key.Substring(slash + 1) && Ancestors(i.Element).Any(a => a.StyleId == key.Substring(0, slash))) : null)
                ?? items.FirstOrDefault(i => Text(i.Element) == key)
                ?? items.FirstOrDefault(i => string.Equals(Text(i.Element), key, StringComparison.OrdinalIgnoreCase));
        }

        static IEnumerable<Element> Ancestors(Element e)
        {
            for (var p = e.Parent; p != null; p = p.Parent)
                yield return p;
        }

        // The touch goes through the activity (its DispatchTouchEvent), the click it makes runs on the main thread.
        static string Touch(Item item, Action click, string what)
        {
            // Android builds a MotionEvent with MotionEvent.Obtain from an action and screen
            // coordinates. This one instead carries the click to run, not a position.
            SystemServer.Activity.DispatchTouchEvent(new MotionEvent(click));
            return what + " " + item.Element.GetType().Name + " " + (item.Name ?? item.Value);
        }

        internal static string Tap(string key)
        {
            var items = Reachable(out var blocked);
            if (blocked != null)
                return blocked;
            var item = Find(items, key, e => true);
            if (item == null)
                return "nothing to tap: " + key;
            var e = item.Element;
            Action click = null;
            if (e is ToolbarItem t && t.IsEnabled)
                click = ((IMenuItemController)t).Activate;
            else if (e is VisualElement v && !v.IsEnabled)
                return "disabled: " + Line(item);
            else if (e is IButtonController b)
                click = () =>
                {
                    b.SendPressed();
                    b.SendReleased();
                    b.SendClicked();
                };
            else if (e is CheckBox c)
                click = () => ((IElementController)c).SetValueFromRenderer(CheckBox.IsCheckedProperty, !c.IsChecked);
            else
            {
                // A tap on a view without its own click reaches the nearest view with a tap gesture.
                var target = Enumerable.Prepend(Ancestors(e), e).OfType<View>().FirstOrDefault(x => Tappable(x));
                if (target != null)
                    click = () =>
                    {
                        foreach (var g in target.GestureRecognizers.OfType<TapGestureRecognizer>().Where(g => g.NumberOfTapsRequired == 1).ToList())
                            g.SendTapped(target);
                    };
            }
            return click == null ? "not tappable: " + Line(item) : Touch(item, click, "tapped");
        }

        internal static string Type(string key, string text)
        {
            var items = Reachable(out var blocked);
            if (blocked != null)
                return blocked;
            var item = Find(items, key, e => e is InputView);
            if (item == null)
                return "no text field " + key;
            var input = (InputView)item.Element;
            if (!input.IsEnabled)
                return "disabled: " + Line(item);
            if (text.Length > input.MaxLength)
                text = text.Substring(0, input.MaxLength);
            return Touch(item, () =>
            {
                IElementController c = input;
                c.SetValueFromRenderer(VisualElement.IsFocusedPropertyKey, true);
                c.SetValueFromRenderer(InputView.TextProperty, text);
                c.SetValueFromRenderer(VisualElement.IsFocusedPropertyKey, false);
            }, "typed into");
        }

        internal static string Day(DateTime date)
        {
            var items = Reachable(out var blocked);
            if (blocked != null)
                return blocked;
            var item = items.FirstOrDefault(i => i.Element is SfSchedule);
            return item == null ? "no calendar on screen" : Touch(item, () => ((SfSchedule)item.Element).TapDay(date), "tapped " + date.ToString("yyyy-MM-dd") + " on");
        }

        internal static string Map(double lat, double lon)
        {
            var items = Reachable(out var blocked);
            if (blocked != null)
                return blocked;
            var item = items.FirstOrDefault(i => i.Element is Map);
            var onTap = item?.Element.GetType().GetMethod("OnTap", new[] { typeof(Position) });
            if (onTap == null)
                return "no map on screen";
            return Touch(item, () =>
            {
                try
                {
                    onTap.Invoke(item.Element, new object[] { new Position(lat, lon) });
                }
                catch (TargetInvocationException e)
                {
                    ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                }
            }, FormattableString.Invariant($"tapped ({lat}, {lon}) on"));
        }
    }
}
