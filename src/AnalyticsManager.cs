/*
 * One shared instance times a session, adding only the seconds passed to Update between
 * StartSession and EndSession. Each event goes to the console log as its parts joined by slashes.
 */
namespace Medusa
{
	/// <summary>
	/// Stand-in for the analytics service: it sends nothing anywhere and writes each event to the
	/// console log.
	/// </summary>
	public class AnalyticsManager
	{
		public static readonly AnalyticsManager Instance = new AnalyticsManager();

		private bool sessionStarted;
		private double sessionTime;

		public void StartSession()
		{
			sessionStarted = true;
			// A second StartSession resets the timer, so no time carries over.
			sessionTime = 0;
			ScreenManager.instance.console.AddToLog("Analytics: session started");
		}

		public void EndSession()
		{
			// An EndSession with no session running logs nothing.
			if (!sessionStarted)
				return;

			sessionStarted = false;
			// The cast truncates, so 59.9 s logs as 59 s.
			ScreenManager.instance.console.AddToLog("Analytics: session ended after " + (int)sessionTime + " s");
		}

		public void Update(float elapsedSeconds)
		{
			if (sessionStarted)
				sessionTime += elapsedSeconds;
		}

		public void AddEvent(string category, string action, string label, string value = null)
		{
			string line = "Analytics: " + category + " / " + action + " / " + label;
			// A null value leaves the line at three parts.
			if (value != null)
				line += " / " + value;
			ScreenManager.instance.console.AddToLog(line);
		}
	}
}
