// Part of the VoicePanel stand-in: a thread that pumps a Dispatcher of its own, so that the CSP
// timers created on it tick. Work is handed over with BeginInvoke, which Mono's WindowsBase serves
// across threads.
using System;
using System.Threading;
using System.Windows.Threading;

namespace VoicePanelStandIn
{
	public sealed class DispatcherThread : IDisposable
	{
		private readonly DispatcherFrame Frame = new DispatcherFrame();
		private readonly Thread Thread;
		public Dispatcher Dispatcher { get; private set; }

		public DispatcherThread()
		{
			ManualResetEvent Ready = new ManualResetEvent(false);
			Thread = new Thread(() =>
			{
				Dispatcher = Dispatcher.CurrentDispatcher;
				Ready.Set();
				Dispatcher.PushFrame(Frame);
			});
			Thread.IsBackground = true;
			Thread.Start();
			Ready.WaitOne();
		}

		/// <summary>
		/// Runs Work on the thread and waits for it; an exception it throws is thrown here.
		/// </summary>
		public T Run<T>(Func<T> Work)
		{
			T Result = default(T);
			Exception Error = null;
			ManualResetEvent Done = new ManualResetEvent(false);
			Dispatcher.BeginInvoke(DispatcherPriority.Normal, (Action)(() =>
			{
				try { Result = Work(); }
				catch (Exception e) { Error = e; }
				Done.Set();
			}));
			Done.WaitOne();
			if (Error != null)
			{
				throw new InvalidOperationException(Error.Message, Error);
			}
			return Result;
		}

		public void Run(Action Work)
		{
			Run(() => { Work(); return 0; });
		}

		/// <summary>
		/// Ends the thread's loop; stop or dispose what runs timers on it first.
		/// </summary>
		public void Dispose()
		{
			Run(() => Frame.Continue = false);
			Thread.Join();
		}
	}
}
