/*
 * Fetches the full service record when the page is built, turns it into a ServicesSummary stamped
 * with the current UTC time, and fills the header, trial table, billing table and plan list from
 * that summary. Load is started without being awaited, shows a loading text while it waits, and
 * shows any exception's message in an error text.
 */
using Avalonia.Controls;
using ManagerDesktop.Models;
using ManagerDesktop.Services;
using System.Linq;
using System.Threading.Tasks;

namespace ManagerDesktop.Ava.Pages
{
    public partial class ServicesPage : UserControl
    {
        public ServicesPage()
        {
            InitializeComponent();
            // Discarding the task lets the constructor return before data arrives, and Load
            // catches its own failures.
            _ = Load();
        }

        private async Task Load()
        {
            TxtLoading.IsVisible = true;
            TxtError.IsVisible = false;

            try
            {
                var svc = await ApiService.GetServiceFull();

                if (svc != null)
                    Render(svc, ServicesSummary.Of(svc, System.DateTime.UtcNow));

                // This runs even when svc is null, so the shell's status refreshes after every
                // fetch that does not throw.
                AppShell.For(this)?.RefreshServiceStatus();
            }
            catch (System.Exception ex)
            {
                TxtError.Text = ex.Message;
                TxtError.IsVisible = true;
            }
            finally
            {
                TxtLoading.IsVisible = false;
            }
        }

        private void Render(ServiceInfoFull svc, ServicesSummary summary)
        {
            PanelInactive.IsVisible = summary.Inactive;
            Sentence(TxtHeader, summary.Header);

            var trial = summary.Trial;
            if (trial != null)
            {
                TxtTrialPlan.Text = trial.Plan;
                TxtTrialUntil.Text = ServicesSummary.Stamp(trial.Until);
            }
            PanelTrialTable.IsVisible = summary.Trial != null;

            Sentence(TxtPeriodText, summary.PeriodText);

            var period = summary.Period;
            if (period != null)
            {
                // A period with a note instead of billing hides the next-payment columns and shows
                // the note row.
                var billing = period.Note == null;
                TxtTblPlan.Text = period.Plan;
                TxtTblFrom.Text = ServicesSummary.Stamp(period.From);
                TxtTblTo.Text = ServicesSummary.Stamp(period.To);
                // A missing NextAmount is shown as the price of 0.
                TxtTblNext.Text = billing ? ServicesSummary.PlanPrice(period.NextAmount ?? 0) : "";
                TxtTblNextOn.Text = billing ? ServicesSummary.Day(period.NextOn) : "";
                TxtTblHdrNext.IsVisible = TxtTblHdrNextOn.IsVisible = billing;
                TxtTblNext.IsVisible = TxtTblNextOn.IsVisible = billing;
                TxtBillingNote.Text = period.Note ?? "";
                PanelBillingNoteRow.IsVisible = !billing;
            }
            PanelBillingTable.IsVisible = summary.Period != null;

            var cards = svc.plans.Select(p => new PlanCard(p, summary)).ToList();
            PlanList.ItemsSource = cards;
            TxtPlans.IsVisible = PlanList.IsVisible = cards.Count > 0;
        }

        /// <summary>
        /// Null or empty text hides the block instead of leaving a blank line.
        /// </summary>
        private static void Sentence(TextBlock box, string text)
        {
            box.Text = text ?? "";
            box.IsVisible = !string.IsNullOrEmpty(text);
        }
    }
}
