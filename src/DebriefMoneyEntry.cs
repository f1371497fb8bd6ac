using System;
using Microsoft.Xna.Framework;

namespace Medusa
{
	/// <summary>
	/// Debrief row with a label and a money amount that counts up as the row appears. A debrief
	/// row pays its amount into the campaign when it is made: into the bank, or, for the revenue
	/// row, into the total revenue. A display-only row (the stats and summaries) pays nothing.
	/// </summary>
	public class DebriefMoneyEntry : DebriefEntry
	{
		private readonly int money;
		private int shownMoney;

		public DebriefMoneyEntry(float containerWidth, Color glowColor, float y, string text, int money)
			: this(containerWidth, glowColor, y, text, money, false, 0f, false, false)
		{
		}

		public DebriefMoneyEntry(float containerWidth, Color glowColor, float y, string text, int money, bool option1, float option2, bool displayOnly, bool revenue)
			: base(DebriefEntryType.Text, containerWidth, glowColor, y, text, null)
		{
			this.money = money;
			rightText = MoneyText(0);

			if (displayOnly)
				return;

			Campaign campaign = screenManager.CurrentCampaign;
			if (revenue)
			{
				campaign.TotalRevenue += money;
				campaign.EarningsGraphData.Add(new GraphData((float)campaign.TotalGameTime, campaign.TotalRevenue));
			}
			else
			{
				campaign.Money += money;
				campaign.BankGraphData.Add(new GraphData((float)campaign.TotalGameTime, campaign.Money));
			}
		}

		public override bool IsDone { get { return base.IsDone && shownMoney == money; } }

		/// <summary>
		/// Fades in, and counts by 3% of the gap left (at least 1) per update.
		/// </summary>
		public override void Update()
		{
			base.Update();

			int gap = money - shownMoney;
			int step = Math.Max((int)Math.Abs(gap * 0.03f), 1);
			shownMoney += Math.Sign(gap) * Math.Min(step, Math.Abs(gap));
			rightText = MoneyText(shownMoney);
		}

		public override void ForceComplete()
		{
			base.ForceComplete();
			shownMoney = money;
			rightText = MoneyText(money);
		}

		private static string MoneyText(int amount)
		{
			return (amount < 0 ? "-$" : "$") + Math.Abs(amount) + "k";
		}
	}
}
