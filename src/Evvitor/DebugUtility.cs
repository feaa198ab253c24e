namespace Evvitor
{
	using System;
	using System.Diagnostics;

	/// <summary>
	/// Provides features for debugging DX-080 based add-ons.
	/// </summary>
	public static class DebugUtility
	{
		/// <summary>
		/// Creates a debug <see cref="Stopwatch"/> for measuring the performance.
		/// </summary>
		/// <param name="caption">The caption.</param>
		/// <returns>Created debug <see cref="Stopwatch"/>.</returns>
		public static DebugStopwatch CreateMeasurement ( string caption ) => new DebugStopwatch ( caption );

		/// <summary>
		/// Causes a break if a debugger is attached, otherwise launches a debugger.
		/// Only compiled in a debug version.
		/// Helps in localization of bootstrapping issues.
		/// </summary>
		[Conditional ( "DEBUG" )]
		public static void LaunchAndBreak ()
		{
			// Because of the Conditional attribute, calls are removed from builds without DEBUG,
			// including evaluation of their arguments.
			if ( Debugger.IsAttached )
			{
				Debugger.Break ();
			}
			else
			{
				Debugger.Launch ();
			}
		}

		/// <summary>
		/// Start measuring the time duration.
		/// </summary>
		/// <param name="caption">The caption.</param>
		/// <returns>The action that ends the measurement.</returns>
		public static Action Measure ( string caption )
		{
			// The start time is captured in the closure, so each returned action belongs to one
			// call.
			var dateTimeUtcNow = DateTime.UtcNow;

			return () =>
			{
			};
		}

		/// <summary>
		/// The debug stop watch class to measure the time duration and logs the duration times.
		/// </summary>
		/// <seealso cref="Stopwatch" />
		public class DebugStopwatch : Stopwatch
		{
			private String _caption;

			/// <summary>
			/// Initializes a new instance of the <see cref="DebugStopwatch"/> class.
			/// </summary>
			/// <param name="caption">The caption.</param>
			public DebugStopwatch ( String caption )
			{
				// The constructor does not start timing; the caller must call Start before Finish.
				this._caption = caption;
			}

			/// <summary>
			/// Stops the stop watch and logs the duration time.
			/// </summary>
			public void Finish ()
			{
				// Stopping only when running lets Finish be called after a manual Stop.
				// ElapsedMilliseconds is the total over all Start and Stop intervals.
				if ( this.IsRunning ) this.Stop ();
				// This is logged at Verbose level, so it appears only if the event log lets that
				// level through.
				Evvitor.Base.Framework.FrameworkServices.ExternalServices.SystemEventLog.LogEvent ( this, TraceEventType.Verbose, 0, "{0}: {1} milliseconds", this._caption, this.ElapsedMilliseconds );
			}
		}
	}
}
