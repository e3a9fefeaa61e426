/*
 * Builds, in code, a modal dialog that asks one question: turn take-away busy on, pause take-away
 * orders, or go back to normal. It then sends that single answer through ApiService. The
 * constructor chooses the question and button text from the Kind and, for going back to normal,
 * from whether a pause was on. Minute choices appear only for busy, and length choices only for
 * busy or pause. Confirm locks every registered control while the request runs, sets Pause and
 * Busy from the result and closes with true. On an exception it shows the message and unlocks the
 * controls so the user can try again or cancel.
 */
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using ManagerDesktop.Models;
using ManagerDesktop.Services;

namespace ManagerDesktop.Ava.Dialogs;

/// Turns take-away busy, or the take-away pause, on or off — one answer to one question.
public partial class TakeawayRushDialog : DialogBase
{
    /// <summary>
    /// BackToNormal ends the pause when pause.paused was true at construction, and ends busy
    /// otherwise.
    /// </summary>
    public enum Kind { Busy, Pause, BackToNormal }

    /// Offered in minutes, smallest first.
    public static readonly int[] BusyMinutes = [10, 15, 20, 30, 40, 50, 60];
    /// <summary>
    /// Preselected when the current busy minutes are not one of BusyMinutes.
    /// </summary>
    public const int FirstMinutes = 15;

    /// <summary>
    /// Each entry holds the radio button name, the shown label, and the length value that Confirm
    /// sends.
    /// </summary>
    private static readonly (string name, string label, string value)[] PauseLengths =
    [
        ("RbLength30m", "30 minutes", "30m"),
        ("RbLength1h", "1 hour", "1h"),
        ("RbLengthToday", "Rest of today", "today"),
        ("RbLengthIndefinitely", "Until I turn it back on", "indefinitely"),
    ];
    private static readonly (string name, string label, string value)[] BusyLengths =
    [
        ("RbLength20m", "20 minutes", "20m"),
        ("RbLength30m", "30 minutes", "30m"),
        ("RbLength45m", "45 minutes", "45m"),
        ("RbLength1h", "1 hour", "1h"),
        ("RbLength1h30m", "1.5 hours", "1h30m"),
        ("RbLength2h", "2 hours", "2h"),
        ("RbLength2h30m", "2.5 hours", "2h30m"),
        ("RbLength3h", "3 hours", "3h"),
        ("RbLengthToday", "Rest of today", "today"),
    ];

    /// <summary>
    /// "30m" appears in both length tables, so a length starts checked in the Busy dialog and in
    /// the Pause dialog alike.
    /// </summary>
    private const string FirstLength = "30m";

    private readonly Kind _kind;
    /// <summary>
    /// Captured once, this flag decides both the question text and which API call Confirm makes for
    /// BackToNormal.
    /// </summary>
    private readonly bool _endsPause;
    private readonly TakeawayBusy _busy;
    private readonly List<RadioButton> _minutes = [], _lengths = [];
    /// <summary>
    /// Holds every radio button plus both buttons, so a save can disable and re-enable them
    /// together.
    /// </summary>
    private readonly List<Control> _pressable = [];
    private readonly TextBlock _note;
    private readonly TextBlock _err;
    private readonly Button _yes;
    /// <summary>
    /// Blocks a second Confirm and makes Cancel do nothing while a request is in flight.
    /// </summary>
    private bool _saving;

    public TakeawayPause? Pause { get; private set; }
    public TakeawayBusy? Busy { get; private set; }

    public TakeawayRushDialog(Kind kind, TakeawayPause pause, TakeawayBusy busy, string stateText)
    {
        _kind = kind;
        _endsPause = pause.paused;
        _busy = busy;

        Title = "Right now";
        Width = 420;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        bool backToNormal = kind == Kind.BackToNormal;
        _note = new TextBlock
        {
            Name = "TxtRushNote", FontSize = 12, TextWrapping = TextWrapping.Wrap,
            Foreground = Brushes.Gray, Margin = new(0, 14, 0, 0),
        };
        _err = new TextBlock
        {
            Name = "TxtRushError", IsVisible = false, FontSize = 12, TextWrapping = TextWrapping.Wrap,
            Foreground = Brushes.IndianRed, Margin = new(0, 12, 0, 0),
        };
        var (title, ok) = kind switch
        {
            Kind.Busy => ("Turn busy on?", "Yes, turn busy on"),
            Kind.Pause => ("Pause take-away orders?", "Yes, pause"),
            _ when _endsPause => ("Start taking take-away orders again?", "Yes, take orders again"),
            _ => ("Turn busy off?", "Yes, turn busy off"),
        };

        var body = new StackPanel { Margin = new(24) };
        body.Children.Add(new TextBlock
        {
            Name = "TxtRushQuestion", Text = title, FontSize = 16, FontWeight = FontWeight.Bold,
            TextWrapping = TextWrapping.Wrap, Margin = new(0, 0, 0, 12),
        });
        if (backToNormal)
        {
            body.Children.Add(new TextBlock
            {
                Name = "TxtRushDetail", Text = stateText, FontSize = 13, FontWeight = FontWeight.SemiBold,
                TextWrapping = TextWrapping.Wrap,
            });
        }

        if (kind == Kind.Busy)
        {
            body.Children.Add(DialogParts.Label("How much later?"));
            var howMuch = new WrapPanel();
            // For example, a current value of 25 is not offered, so +15 starts checked, while 40
            // keeps +40 checked.
            int chosen = BusyMinutes.Contains(busy.minutes) ? busy.minutes : FirstMinutes;
            foreach (int minutes in BusyMinutes)
            {
                var r = Choice($"RbMinutes{minutes}", $"+{minutes} minutes", minutes, "TakeawayRushMinutes", minutes == chosen);
                // The busy note quotes ChosenMinutes, so it is rewritten whenever a minute choice
                // changes.
                r.IsCheckedChanged += (_, _) => ShowNote();
                _minutes.Add(r);
                howMuch.Children.Add(r);
            }
            body.Children.Add(howMuch);
        }

        if (!backToNormal)
        {
            body.Children.Add(DialogParts.Spaced(DialogParts.Label("How long?")));
            var howLong = new WrapPanel();
            foreach (var (name, label, value) in kind == Kind.Pause ? PauseLengths : BusyLengths)
            {
                var r = Choice(name, label, value, "TakeawayRushLength", value == FirstLength);
                _lengths.Add(r);
                howLong.Children.Add(r);
            }
            body.Children.Add(howLong);
            body.Children.Add(_note);
            // Fills the note for the initial selection, since no change handler has fired yet.
            ShowNote();
        }

        body.Children.Add(_err);

        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right,
            Spacing = 8, Margin = new(0, 20, 0, 0),
        };
        var cancel = new Button { Name = "BtnRushCancel", Content = "Cancel" };
        cancel.Classes.Add("ghost");
        cancel.Click += (_, _) => { if (!_saving) Close(false); };
        _yes = new Button { Name = "BtnRushYes", Content = ok };
        // Pausing gets the "danger" style, and every other action gets "accent".
        _yes.Classes.Add(kind == Kind.Pause ? "danger" : "accent");
        _yes.Click += async (_, _) => await Confirm();
        buttons.Children.Add(cancel);
        buttons.Children.Add(_yes);
        _pressable.AddRange([cancel, _yes]);

        body.Children.Add(buttons);
        Content = body;
    }

    private RadioButton Choice(string name, string label, object tag, string group, bool chosen)
    {
        var r = new RadioButton
        {
            Name = name, Content = label, Tag = tag, GroupName = group,
            IsChecked = chosen, Margin = new(0, 0, 16, 0),
        };
        _pressable.Add(r);
        return r;
    }

    /// <summary>
    /// Uses the checked minute's tag; with no minute buttons, as in BackToNormal, it falls back to
    /// the constructor's rule.
    /// </summary>
    private int ChosenMinutes => _minutes.FirstOrDefault(r => r.IsChecked == true)?.Tag as int?
        ?? (BusyMinutes.Contains(_busy.minutes) ? _busy.minutes : FirstMinutes);

    /// <summary>
    /// With no length buttons, as in BackToNormal, this yields "30m", but that path sends "off"
    /// instead.
    /// </summary>
    private string ChosenLength => _lengths.FirstOrDefault(r => r.IsChecked == true)?.Tag as string ?? FirstLength;

    private void ShowNote()
    {
        _note.Text = _kind == Kind.Pause
            ? "Customers cannot place take-away orders until the pause ends. Orders already placed are not affected."
            : $"Every pickup time offered will be {ChosenMinutes} minutes later. Orders already placed keep their times.";
    }

    /// <summary>
    /// Builds a fresh TakeawayBusy that copies only minutes, so busy reads as ended while the last
    /// minute count is kept.
    /// </summary>
    private static TakeawayBusy Ended(TakeawayBusy b) => new() { minutes = b.minutes };

    private async Task Confirm()
    {
        if (_saving) return;
        _saving = true;
        _err.IsVisible = false;
        // Saved so the finally block can restore the button text after "Saving…".
        object? keep = _yes.Content;
        _yes.Content = "Saving…";
        foreach (var b in _pressable) b.IsEnabled = false;
        try
        {
            // Pausing or ending a pause goes through the pause endpoint, and busy is reported as
            // ended locally.
            if (_kind == Kind.Pause || (_kind == Kind.BackToNormal && _endsPause))
            {
                bool pausing = _kind == Kind.Pause;
                // A null reply becomes a default TakeawayPause.
                Pause = await ApiService.SetTakeawayPause(pausing ? ChosenLength : "off") ?? new TakeawayPause();
                Busy = Ended(_busy);
            }
            else
            {
                // Turning busy on sends the chosen length, and turning it off sends "off" with the
                // remembered minutes.
                string length = _kind == Kind.Busy ? ChosenLength : "off";
                Busy = await ApiService.SetTakeawayBusy(ChosenMinutes, length) ?? Ended(_busy);
                Pause = new TakeawayPause();
            }
            // Close is called inside try, so the finally block still runs afterward and re-enables
            // the controls on the closed window.
            Close(true);
        }
        catch (Exception ex)
        {
            // An empty or blank exception message is replaced by a generic text.
            _err.Text = string.IsNullOrWhiteSpace(ex.Message) ? "Failed to save" : ex.Message;
            _err.IsVisible = true;
        }
        finally
        {
            _saving = false;
            _yes.Content = keep;
            foreach (var b in _pressable) b.IsEnabled = true;
        }
    }
}
