// Stand-in for the WPF head's renderer (Xamarin.Forms.Platform.WPF and the custom renderers): it draws nothing, it
// shows the current page as text and turns typed commands into the events a user's clicks and keys would raise.
// Like a renderer it raises Appearing/Disappearing when pages come and go, shows alerts and action sheets,
// and feeds KeystrokeEntry key downs/ups. All methods run on the UI thread (UiLoop).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using Ralmefen.DNA.Client.Renderers;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace Ralmefen.DNA.DesktopHost
{
    /// <summary>
    /// Render first reconciles the shown pages, raising Disappearing and Appearing. It then walks
    /// the visible page's element tree into indented text, numbering the elements that can be typed
    /// into, tapped or picked as Targets, and appends the queued notices and open dialogs. Execute
    /// resolves a command's number or caption against the targets of the latest Render, so numbers
    /// refer to what was last printed. Dialogs come from the MessagingCenter alert and action-sheet
    /// subscriptions, and from devices through Ask and AskText. Answering removes the first open
    /// dialog, or for 'ok' one whose only button is OK, and hands the reply to its callback. The
    /// dialog and notice lists are both guarded by one lock on the dialog list.
    /// </summary>
    public sealed class TextRenderer
    {
        private sealed class Target
        {
            public string Caption;
            public object Element;
            public Action<string> Type;
            public Action Tap;
            public Action<string> Pick;
        }

        private sealed class Dialog
        {
            public string Text;
            public Action<string> Answer;
        }

        private readonly List<Page> _shown = new List<Page>();
        private readonly List<Target> _targets = new List<Target>();
        private readonly List<Dialog> _dialogs = new List<Dialog>();
        private readonly List<string> _notices = new List<string>();
        private readonly ConditionalWeakTable<object, View> _itemViews = new ConditionalWeakTable<object, View>();
        private readonly Random _random = new Random();
        private string _lastLabel;

        public const string Busy = "(busy...)";

        public TextRenderer()
        {
            MessagingCenter.Subscribe<Page, AlertArguments>(this, Page.AlertSignalName, (page, a) => AddDialog(
                $"alert: {a.Title}: {a.Message} [{(a.Accept == null ? $"ok: {a.Cancel}" : $"yes: {a.Accept} | no: {a.Cancel}")}]",
                answer => a.SetResult(a.Accept != null && IsYes(answer, a.Accept))));
            MessagingCenter.Subscribe<Page, ActionSheetArguments>(this, Page.ActionSheetSignalName, (page, a) => AddDialog(
                $"choose: {a.Title} [{string.Join(" | ", a.Buttons.Select((b, i) => $"{i + 1}: {b}"))}{(a.Cancel == null ? "" : $" | no: {a.Cancel}")}]",
                answer => a.SetResult(int.TryParse(answer, out var i) && i > 0 && i <= a.Buttons.Count() ? a.Buttons.ElementAt(i - 1)
                    : a.Buttons.FirstOrDefault(b => string.Equals(b, answer, StringComparison.OrdinalIgnoreCase)) ?? a.Cancel)));
        }

        /// <summary>The window closes: its pages disappear and dialogs stop reaching it.</summary>
        public void Detach()
        {
            foreach (var page in Enumerable.Reverse(_shown))
                ((IPageController)page).SendDisappearing();
            _shown.Clear();
            MessagingCenter.Unsubscribe<Page, AlertArguments>(this, Page.AlertSignalName);
            MessagingCenter.Unsubscribe<Page, ActionSheetArguments>(this, Page.ActionSheetSignalName);
        }

        /// <summary>Set by the host: what 'quit' does.</summary>
        public Action Quit { get; set; }

        /// <summary>A message the platform services show (the WPF head's MessageBox, tray balloon, ...).</summary>
        public void Notice(string text)
        {
            lock (_dialogs)
                _notices.Add(text);
        }

        /// <summary>A yes/no question of a device or the platform (Windows Hello, ...).</summary>
        public object Ask(string text, Action<bool> answer) => AddDialog($"{text} [yes | no]", a => answer(a == "yes" || a == "ok"));

        /// <summary>A question answered with typed text (a card id, an image file); null for 'no'.</summary>
        public object AskText(string text, Action<string> answer) => AddDialog($"{text} [answer <text> | no]", a => answer(a == "no" ? null : a));

        /// <summary>Takes back a question nobody answered (the device stopped listening).</summary>
        public void Withdraw(object dialog)
        {
            lock (_dialogs)
                _dialogs.Remove(dialog as Dialog);
        }

        private Dialog AddDialog(string text, Action<string> answer)
        {
            var dialog = new Dialog { Text = text, Answer = answer };
            lock (_dialogs)
                _dialogs.Add(dialog);
            return dialog;
        }

        private static bool IsYes(string answer, string accept) =>
            answer == "yes" || answer == "ok" || string.Equals(answer, accept, StringComparison.OrdinalIgnoreCase);

        /// <summary>The pages a window would show now: the main page's chain, or the top modal page's.</summary>
        private static List<Page> VisiblePages()
        {
            var result = new List<Page>();
            var main = Application.Current?.MainPage;
            if (main == null)
                return result;
            var modal = main.Navigation.ModalStack.LastOrDefault();
            Collect(modal ?? main, result);
            return result;
        }

        private static void Collect(Page page, List<Page> result)
        {
            if (page == null)
                return;
            result.Add(page);
            if (page is FlyoutPage flyout)
            {
                Collect(flyout.Flyout, result);
                Collect(flyout.Detail, result);
            }
            else if (page is IPageContainer<Page> container)
                Collect(container.CurrentPage, result);
        }

        /// <summary>Raises Disappearing on pages no longer shown and Appearing on new ones, as a renderer does.</summary>
        public void Refresh()
        {
            for (var pass = 0; pass < 5; pass++)
            {
                var now = VisiblePages();
                var gone = _shown.Where(p => !now.Contains(p)).Reverse().ToList();
                var added = now.Where(p => !_shown.Contains(p)).ToList();
                if (gone.Count == 0 && added.Count == 0)
                    return;
                _shown.Clear();
                _shown.AddRange(now);
                foreach (var page in gone)
                    ((IPageController)page).SendDisappearing();
                foreach (var page in added)
                {
                    page.IsPlatformEnabled = true;
                    ((IPageController)page).SendAppearing();
                }
            }
        }

        /// <summary>The current page as text; numbers mark what can be typed into, tapped or picked.</summary>
        public string Render()
        {
            Refresh();
            _targets.Clear();
            var sb = new StringBuilder();
            var main = Application.Current?.MainPage;
            var modal = main?.Navigation.ModalStack.LastOrDefault();
            var top = modal ?? main;
            var flyout = top as FlyoutPage;
            var page = flyout != null && flyout.IsPresented ? flyout.Flyout : Leaf(flyout?.Detail ?? top);
            if (page == null)
                return "(no page)\n";
            var nav = page.Parent as NavigationPage;
            sb.Append($"== {page.Title ?? nav?.Title} ({page.GetType().Name})");
            if (flyout != null)
                sb.Append(flyout.IsPresented ? " [menu open: 'menu' closes it]" : " [menu]");
            if (nav != null && nav.Navigation.NavigationStack.Count > 1 || modal != null)
                sb.Append(" [back]");
            sb.AppendLine(" ==");
            foreach (var item in page.ToolbarItems.Concat(nav?.ToolbarItems ?? Enumerable.Empty<ToolbarItem>()))
                Add(sb, 1, $"toolbar \"{item.Text}\"", item, tap: () => ((IMenuItemController)item).Activate());
            Walk(page is ContentPage cp ? (Element)cp.Content : page, sb, 1);
            lock (_dialogs)
            {
                foreach (var notice in _notices)
                    sb.AppendLine($"! {notice}");
                _notices.Clear();
                foreach (var dialog in _dialogs)
                    sb.AppendLine($"! {dialog.Text}");
            }
            return sb.ToString();
        }

        private static Page Leaf(Page page) => page is IPageContainer<Page> c && c.CurrentPage != null ? Leaf(c.CurrentPage) : page;

        private void Add(StringBuilder sb, int depth, string text, object element, Action tap = null, Action<string> type = null, Action<string> pick = null)
        {
            _targets.Add(new Target { Caption = text, Element = element, Tap = tap, Type = type, Pick = pick });
            var enabled = !(element is VisualElement v) || v.IsEnabled;
            sb.Append(' ', depth * 2).AppendLine($"[{_targets.Count}] {text}{(enabled ? "" : " (disabled)")}");
        }

        private static void Line(StringBuilder sb, int depth, string text)
        {
            if (!string.IsNullOrWhiteSpace(text))
                sb.Append(' ', depth * 2).AppendLine(text.Trim());
        }

        private static string LabelText(Label label) =>
            label.FormattedText != null ? string.Concat(label.FormattedText.Spans.Select(s => s.Text)) : label.Text;

        private static IEnumerable<Element> Children(Element element) =>
            ((IElementController)element).LogicalChildren.ToList();

        private static IEnumerable<Element> Descendants(Element element) =>
            new[] { element }.Concat(Children(element).SelectMany(Descendants));

        /// <summary>All label texts under an element, for the caption of a tappable frame or list item.</summary>
        private static string Texts(Element element)
        {
            if (element is VisualElement v && !v.IsVisible)
                return "";
            if (element is Label l)
                return LabelText(l);
            if (element is Button b)
                return b.Text;
            return string.Join(" ", Children(element).Select(Texts).Where(t => !string.IsNullOrWhiteSpace(t)));
        }

        private void Walk(Element element, StringBuilder sb, int depth)
        {
            if (element == null || element is VisualElement ve && !ve.IsVisible)
                return;
            var taps = (element as View)?.GestureRecognizers.OfType<TapGestureRecognizer>().ToList();
            if (taps?.Count > 0 && !(element is Button))
            {
                var view = (View)element;
                var caption = Texts(element);
                if (caption == "")
                    caption = (Descendants(element).OfType<Image>().FirstOrDefault()?.Source as FileImageSource)?.File ?? $"({element.GetType().Name})";
                Add(sb, depth, $"tap \"{caption}\"", element, tap: () => taps.ForEach(t => t.SendTapped(view)));
                return;
            }
            switch (element)
            {
                case Label label:
                    Line(sb, depth, _lastLabel = LabelText(label));
                    return;
                case Entry entry:
                    Add(sb, depth, $"entry \"{(string.IsNullOrEmpty(entry.Placeholder) ? _lastLabel : entry.Placeholder)}\": \"{(entry.IsPassword ? new string('*', entry.Text?.Length ?? 0) : entry.Text)}\"",
                        entry, tap: () => ((IEntryController)entry).SendCompleted(), type: text => TypeInto(entry, text));
                    return;
                case Button button:
                    Add(sb, depth, $"button \"{button.Text}\"", button, tap: () => ((IButtonController)button).SendClicked());
                    return;
                case Picker picker:
                    Add(sb, depth, $"picker \"{picker.Title}\": \"{(picker.SelectedIndex >= 0 ? picker.Items[picker.SelectedIndex] : picker.SelectedItem ?? "")}\" " +
                        $"({string.Join(" | ", picker.Items.Select((s, i) => $"{i + 1}: {s}"))})", picker,
                        pick: v => picker.SelectedIndex = Index(v, picker.Items.ToList()));
                    return;
                case Switch toggle:
                    Add(sb, depth, $"switch {(toggle.IsToggled ? "on" : "off")}", toggle, tap: () => toggle.IsToggled = !toggle.IsToggled);
                    return;
                case ActivityIndicator busy:
                    Line(sb, depth, busy.IsRunning ? Busy : null);
                    return;
                case ListView list:
                    WalkList(list, sb, depth);
                    return;
                case CarouselView carousel:
                    var pages = carousel.ItemsSource?.Cast<object>().ToList() ?? new List<object>();
                    Add(sb, depth, $"carousel {carousel.Position + 1}/{pages.Count}", carousel, pick: v => carousel.Position = Index(v, pages.Select(p => p.ToString()).ToList()));
                    if (carousel.Position >= 0 && carousel.Position < pages.Count)
                        Walk(ItemView(carousel, carousel.ItemTemplate, pages[carousel.Position]), sb, depth + 1);
                    return;
                case SwipeView swipe:
                    Walk(swipe.Content, sb, depth);
                    AddSwipeItems(swipe, sb, depth + 1);
                    return;
            }
            var children = Children(element);
            if (element is Grid)
                children = children.OrderBy(c => Grid.GetRow(c)).ThenBy(c => Grid.GetColumn(c));
            foreach (var child in children)
                Walk(child, sb, depth);
        }

        private void WalkList(ListView list, StringBuilder sb, int depth)
        {
            var cells = ((ITemplatedItemsView<Cell>)list).TemplatedItems;
            if (list.IsGroupingEnabled)
            {
                for (var g = 0; g < cells.Count; g++)
                {
                    var group = cells.GetGroup(g);
                    Line(sb, depth, group.Name ?? group.HeaderContent?.BindingContext?.ToString());
                    for (var i = 0; i < group.Count; i++)
                        WalkCell(list, group[i], sb, depth + 1, g, i);
                }
                return;
            }
            for (var i = 0; i < cells.Count; i++)
                WalkCell(list, cells[i], sb, depth, -1, i);
            Walk(list.Footer as Element, sb, depth);
        }

        private void WalkCell(ListView list, Cell cell, StringBuilder sb, int depth, int group, int index)
        {
            var text = cell is TextCell tc ? $"{tc.Text} {tc.Detail}" : cell is ViewCell vc ? Texts(vc.View) : cell.BindingContext?.ToString();
            Add(sb, depth, $"item \"{text?.Trim()}\"", cell, tap: () =>
            {
                if (group < 0)
                    list.NotifyRowTapped(index, cell);
                else
                    list.NotifyRowTapped(group, index, cell);
            });
            if (cell is ViewCell viewCell)
                foreach (var inner in Descendants(viewCell.View))
                {
                    if (inner is Button || inner is Entry || inner is Switch || (inner as View)?.GestureRecognizers.OfType<TapGestureRecognizer>().Any() == true)
                        Walk(inner, sb, depth + 1);
                    else if (inner is SwipeView swipe)
                        AddSwipeItems(swipe, sb, depth + 1);
                }
            foreach (var action in cell.ContextActions)
                Add(sb, depth + 1, $"action \"{action.Text}\"", action, tap: () => ((IMenuItemController)action).Activate());
        }

        private void AddSwipeItems(SwipeView swipe, StringBuilder sb, int depth)
        {
            foreach (var item in new[] { swipe.LeftItems, swipe.RightItems, swipe.TopItems, swipe.BottomItems }.SelectMany(i => i).OfType<SwipeItem>())
                Add(sb, depth, $"swipe \"{item.Text}\"", item, tap: () => ((ISwipeItem)item).OnInvoked());
        }

        /// <summary>The view a templated items view shows for one item (made once per item, as a renderer keeps it).</summary>
        private View ItemView(ItemsView owner, DataTemplate template, object item)
        {
            if (item == null)
                return null;
            return _itemViews.GetValue(item, key =>
            {
                var chosen = template is DataTemplateSelector selector ? selector.SelectTemplate(key, owner) : template;
                var content = chosen?.CreateContent();
                var view = content as View ?? (content as ViewCell)?.View ?? new Label { Text = key.ToString() };
                view.BindingContext = key;
                view.Parent = owner;
                return view;
            });
        }

        private static int Index(string value, IList<string> options)
        {
            if (int.TryParse(value, out var n))
                return n - 1;
            var exact = options.IndexOf(options.FirstOrDefault(o => string.Equals(o, value, StringComparison.OrdinalIgnoreCase)));
            return exact >= 0 ? exact : options.IndexOf(options.FirstOrDefault(o => o?.IndexOf(value, StringComparison.OrdinalIgnoreCase) >= 0));
        }

        /// <summary>Sets the text; a KeystrokeEntry also gets a key down and up per character, with a person's timing.</summary>
        private void TypeInto(Entry entry, string text)
        {
            var keys = (entry as KeystrokeEntry)?.KeyActionCallback;
            if (keys == null)
            {
                entry.Text = text;
                return;
            }
            entry.Text = "";
            foreach (var c in text)
            {
                var vk = char.IsLetter(c) ? char.ToUpperInvariant(c) : char.IsDigit(c) ? c : c == ' ' ? 0x20 : 0xBD;
                keys(1, vk);
                Thread.Sleep(60 + _random.Next(60));
                entry.Text += c;
                keys(2, vk);
                Thread.Sleep(80 + _random.Next(120));
            }
        }

        private Target Find(string key, Func<Target, bool> can)
        {
            if (int.TryParse(key, out var n))
                return n > 0 && n <= _targets.Count ? _targets[n - 1] : null;
            var able = _targets.Where(can).ToList();
            return able.FirstOrDefault(t => t.Caption.IndexOf($"\"{key}\"", StringComparison.OrdinalIgnoreCase) >= 0)
                ?? able.FirstOrDefault(t => t.Caption.IndexOf(key, StringComparison.OrdinalIgnoreCase) >= 0);
        }

        /// <summary>Splits "name words value" at the last space that leaves a name something answers to.</summary>
        private (Target, string) FindWithValue(string rest, Func<Target, bool> can)
        {
            for (var i = rest.Length; i > 0; i = rest.LastIndexOf(' ', i - 1))
            {
                var target = Find(rest.Substring(0, i), can);
                if (target != null)
                    return (target, i < rest.Length ? rest.Substring(i + 1) : "");
                if (i == 0)
                    break;
            }
            return (null, null);
        }

        public const string Help =
            "commands: show | type <n|name> <text> | enter <n|name> | tap <n|text> | pick <n|name> <number|text> |\n" +
            "  ok | yes | no | answer <text> | menu | back | wait <seconds|text> | quit   (n = the number in [ ])";

        /// <summary>Runs one command; returns an error text, or null when it was carried out.</summary>
        public string Execute(string line)
        {
            var parts = line.Trim().Split(new[] { ' ' }, 2, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0)
                return null;
            var verb = parts[0].ToLowerInvariant();
            var rest = parts.Length > 1 ? parts[1] : "";
            switch (verb)
            {
                case "ok":
                case "yes":
                case "no":
                case "cancel":
                case "answer":
                    Dialog dialog;
                    lock (_dialogs)
                    {
                        if (_dialogs.Count == 0)
                            return "no alert is open";
                        // 'ok' clicks the OK of an alert that has only that button, as a user would when a question is open beside it.
                        dialog = verb == "ok" ? _dialogs.FirstOrDefault(d => d.Text.Contains("[ok: ")) ?? _dialogs[0] : _dialogs[0];
                        _dialogs.Remove(dialog);
                    }
                    dialog.Answer(verb == "answer" ? rest : verb == "cancel" ? "no" : verb);
                    return null;
                case "menu":
                    if (!(Application.Current.MainPage is FlyoutPage flyout))
                        return "this page has no menu";
                    flyout.IsPresented = !flyout.IsPresented;
                    return null;
                case "back":
                    return Back();
                case "quit":
                case "exit":
                    Quit?.Invoke();
                    return null;
                case "help":
                case "?":
                    return Help;
            }
            var (target, value) = verb == "type" ? FindWithValue(rest, t => t.Type != null)
                : verb == "pick" ? FindWithValue(rest, t => t.Pick != null)
                : verb == "enter" ? (Find(rest, t => t.Type != null), null)
                : verb == "tap" ? (Find(rest, t => t.Tap != null && t.Type == null), null)
                : (null, null);
            if (target == null)
                return verb == "type" || verb == "tap" || verb == "pick" || verb == "enter" ? $"nothing to {verb} numbered or named '{rest}'" : $"unknown command '{verb}'\n{Help}";
            if (target.Element is VisualElement v && !v.IsEnabled)
                return "that is disabled";
            switch (verb)
            {
                case "type" when target.Type != null:
                    target.Type(value);
                    return null;
                case "enter" when target.Type != null && target.Tap != null:
                case "tap" when target.Tap != null && target.Type == null:
                    target.Tap();
                    return null;
                case "pick" when target.Pick != null && value != "":
                    target.Pick(value);
                    return null;
            }
            return $"cannot {verb} '{target.Caption}'";
        }

        private static string Back()
        {
            var main = Application.Current.MainPage;
            if (main.Navigation.ModalStack.Count > 0)
                main.Navigation.PopModalAsync();
            else if (!main.SendBackButtonPressed())
                return "nothing to go back to";
            return null;
        }
    }
}
