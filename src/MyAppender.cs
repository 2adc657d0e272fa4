/*
 * A log4net appender that passes each event it receives to OnLogEvent subscribers, wrapped in
 * LogEventArgs; with no subscriber, the event is dropped.
 */
using System;
using log4net.Appender;
using log4net.Core;

namespace USB.FilterWheel.Controller {
	internal class MyAppender : AppenderSkeleton {
		public event EventHandler<LogEventArgs> OnLogEvent;

		protected override void Append(LoggingEvent loggingEvent) {
			if (OnLogEvent != null)
				OnLogEvent(this, new LogEventArgs {Event = loggingEvent});
		}
	}

	internal class LogEventArgs : EventArgs {
		public LoggingEvent Event { get; set; }
	}
}
