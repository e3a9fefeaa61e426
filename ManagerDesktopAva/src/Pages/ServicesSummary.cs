using ManagerDesktop.Models;
using ManagerDesktop.Services;

namespace ManagerDesktop.Ava.Pages;

/// <summary>
/// A plan's purchase state: Current Trial / Subscribed after Trial ends /
/// Current Subscribed / Next Subscribed badges.
/// </summary>
public sealed class PlanCard
{
    public PlanCard(Plan plan, ServicesSummary summary)
    {
        PlanId = plan.plan_id;
        Name = plan.plan_name;
        Price = ServicesSummary.PlanPrice(plan.price);
        Tables = $"Up to {plan.table_capacity} tables";
        // A plan without badges gets an empty list, so HasBadges is false.
        Badges = summary.Badges.GetValueOrDefault(plan.plan_id) ?? [];
        Highlighted = summary.Highlighted.Contains(plan.plan_id);
    }

    public int PlanId { get; }
    public string Name { get; }
    /// <summary>
    /// USD cents rendered as $24 or $24.50, with invariant digits and no thousands grouping.
    /// </summary>
    public string Price { get; }
    public string Tables { get; }
    public IReadOnlyList<string> Badges { get; }
    public bool HasBadges => Badges.Count > 0;
    /// <summary>The plan is the current or the next plan of the service.</summary>
    public bool Highlighted { get; }
}

/// <summary>
/// What the Services page says about a service's current state: at most one trial
/// sentence, one period sentence or block, and each plan's relationship to the
/// current period (badges, on the cards themselves). Built from the service-info-full
/// snapshot and the matching plan's price.
/// </summary>
public sealed class ServicesSummary
{
    /// <summary>
    /// Note shown when no further payment follows the current period.
    /// </summary>
    public const string NoMorePayment =
        "No more payment after the subscription period ends.";

    /// <summary>
    /// Status "inactive".
    /// </summary>
    public bool Inactive { get; init; }

    /// <summary>
    /// The red reminder-block text for blocking service states only; null otherwise.
    /// </summary>
    public string? Header { get; init; }

    /// <summary>Current Trial.</summary>
    public TrialSummary? Trial { get; init; }

    /// <summary>Service Period text; null when <see cref="Period"/> renders.</summary>
    public string? PeriodText { get; init; }

    /// <summary>
    /// The Service Period block contents (until/amount/next); null falls back to
    /// <see cref="PeriodText"/>.
    /// </summary>
    public PeriodSummary? Period { get; init; }

    /// <summary>Plan id → badge labels.</summary>
    public IReadOnlyDictionary<int, IReadOnlyList<string>> Badges { get; init; } =
        new Dictionary<int, IReadOnlyList<string>>();

    /// <summary>
    /// Plans that are the service's current or next plan.
    /// </summary>
    public IReadOnlySet<int> Highlighted { get; init; } = new HashSet<int>();

    public static ServicesSummary Of(ServiceInfoFull s, DateTime nowUtc)
    {
        var now = TimeZoneUtil.AsUtc(nowUtc);
        var trialEnd = Utc(s.trial_ends_at);
        var subEnd = Utc(s.current_subscription_end_at);
        // A null or empty status is treated the same as "not_start".
        var notStarted = string.IsNullOrEmpty(s.trial_status) || s.trial_status == "not_start";
        var started = s.trial_status == "started";
        var finished = s.trial_status == "finished";
        var inTrial = started && trialEnd != null && now < trialEnd;
        // A started trial with no end date counts as done, never as in trial.
        var trialDone = started && (trialEnd == null || now >= trialEnd);
        // True only while a subscription end exists and still lies after now; a missing or already
        // past end gives false.
        var outOfPeriod = subEnd is { } e && e > now;

        string? header = null;                 // red reminder-block slot
        TrialSummary? trial = null;

        if (notStarted)
        {
            header = "Please choose any plan in the web manager to start the service.";
        }
        else if (inTrial)
        {
            trial = new TrialSummary(PlanName(s.plan_id), trialEnd!.Value);
        }
        else if (finished && trialEnd is { } te && now < te.AddDays(30))
        {
            header = $"Trial ended at {Stamp(trialEnd)}";
        }

        string? text = null;                   // service-period paragraph
        PeriodSummary? block = null;           // Current/Next block
        // These branches are tried in order and at most one applies; a state matching none leaves
        // both the text and the block null.
        if (inTrial && !s.is_subscribed)
        {
            // trialstarted_notsubscribed
            if (subEnd is { } tc)
            {
                // No amount or next date is set, so this block shows no further payment, only the
                // note.
                block = new PeriodSummary(PlanName(s.next_plan_id), trialEnd, tc,
                    Note: NoMorePayment);
            }
            else
            {
                text = "No payment after trial ends.";
            }
        }
        else if (inTrial && s.is_subscribed)   // trialstarted_subscribed
        {
            block = PeriodTo(PlanName(s.next_plan_id), trialEnd, s.next_plan_id);
        }
        else if (trialDone && !s.is_subscribed) // trialended_notsubscribed
        {
            if (subEnd is { } e2)
            {
                // unsubscribed with a paid period still running
                block = new PeriodSummary(PlanName(s.next_plan_id), trialEnd, e2,
                    Note: NoMorePayment);
            }
            else
            {
                text = $"Trial already ended at {Stamp(trialEnd)}, service will be stopped soon.";
            }
        }
        else if (trialDone && s.is_subscribed)  // trialended_subscribed
        {
            block = PeriodTo(PlanName(s.next_plan_id), trialEnd, s.next_plan_id);
        }
        else if (finished && s.is_subscribed)   // subscribed (normal period)
        {
            // This is reached when a subscription end exists but is not after now.
            if (!outOfPeriod && subEnd is { } pending)
            {
                text = s.has_unpaid_invoice
                    ? "Payment failed. Please pay invoice or update your payment method or buy credits."
                    : "Withdrawal payment for next subscription will soon start.";
            }
            else
            {
                // plan month: price + renewal date
                block = PeriodTo(PlanName(s.plan_id), subEnd?.AddDays(-30), s.next_plan_id);
            }
        }
        else if (finished && !s.is_subscribed && outOfPeriod)
        {
            text = $"You can continue use {PlanName(s.plan_id)} within this subscription period " +
                   $"until {Stamp(subEnd)}. No more payment after this subscription period ends.";
        }
        else if (finished && !s.is_subscribed && !outOfPeriod && s.is_service_active)
        {
            text = "Your service will stop soon.";
        }

        // Badges: the current plan = "Current Trial" (trial) / "Current Subscribed"
        // (normal period); the next plan = "Subscribed after Trial ends" /
        // "Current Subscribed" / "Next Subscribed"
        var badges = new Dictionary<int, IReadOnlyList<string>>();
        var highlighted = new HashSet<int>();
        // A plan that is both current and next can collect two badges, such as "Current
        // Subscribed" and "Next Subscribed".
        foreach (var p in s.plans)
        {
            var isCurrent = p.plan_id == s.plan_id;
            var isNext = p.plan_id == s.next_plan_id;
            var b = new List<string>();
            // An unsubscribed service keeps "Current Trial" on its plan after the trial is done.
            if ((inTrial || (trialDone && !s.is_subscribed)) && isCurrent)
            {
                b.Add("Current Trial");
            }
            if (inTrial && s.is_subscribed && isNext) b.Add("Subscribed after Trial ends");
            if (trialDone && s.is_subscribed && isNext) b.Add("Current Subscribed");
            if (finished && s.is_subscribed && isCurrent) b.Add("Current Subscribed");
            if (finished && s.is_subscribed && isNext) b.Add("Next Subscribed");
            if (b.Count > 0) badges[p.plan_id] = b;
            if (isCurrent || isNext) highlighted.Add(p.plan_id);
        }

        return new ServicesSummary
        {
            Inactive = s.status == "inactive",
            Header = header,
            Trial = trial,
            PeriodText = text,
            Period = block,
            Badges = badges,
            Highlighted = highlighted,
        };

        // An id matching no plan yields an empty name, and PriceOf yields 0 cents.
        string PlanName(int id) =>
            s.plans.FirstOrDefault(p => p.plan_id == id)?.plan_name ?? "";
        // next-period price, cents
        long PriceOf(int id) =>
            s.plans.FirstOrDefault(p => p.plan_id == id)?.price ?? 0;
        // The period ends and the next payment falls on the same subscription end; the amount is
        // the next plan's price, not the current one's.
        PeriodSummary PeriodTo(string plan, DateTime? from, int nextPlan) =>
            new(plan, from, subEnd, PriceOf(nextPlan), subEnd);
    }

    /// <summary>$24 / $24.50 / $1234.50 — USD cents, invariant digits.</summary>
    public static string PlanPrice(long cents) =>
        cents % 100 == 0
            ? $"${(cents / 100).ToString(System.Globalization.CultureInfo.InvariantCulture)}"
            : $"${(cents / 100d).ToString("F2", System.Globalization.CultureInfo.InvariantCulture)}";

    /// <summary>Formatted in the shop's wall clock (TimeZoneUtil).</summary>
    public static string Stamp(DateTime? utc) =>
        utc is { } d ? TimeZoneUtil.Format(d, "yyyy-MM-dd HH:mm:ss") : "—";

    /// <summary>
    /// A null value shows as a dash instead of a date.
    /// </summary>
    public static string Day(DateTime? utc) =>
        utc is { } d ? TimeZoneUtil.Format(d, "yyyy-MM-dd") : "—";

    /// <summary>
    /// Text without an offset is read as UTC, and text with one is converted to UTC; empty or
    /// unparseable text gives null.
    /// </summary>
    private static DateTime? Utc(string s) =>
        string.IsNullOrEmpty(s) ||
        !DateTime.TryParse(s, System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.AssumeUniversal |
            System.Globalization.DateTimeStyles.AdjustToUniversal, out var d)
            ? null
            : d;
}

/// <summary>
/// The Service Period block: plan, from/to, next amount and date, and an optional
/// note. <see cref="NextAmount"/> is USD cents (renders like a plan price).
/// </summary>
public sealed record PeriodSummary(
    string Plan,
    DateTime? From,
    DateTime? To,
    long? NextAmount = null,
    DateTime? NextOn = null,
    string? Note = null);

/// <summary>
/// The trial block's until/plan lines.
/// </summary>
public sealed record TrialSummary(string Plan, DateTime Until);
