using System;
using System.Collections.Generic;
using System.Threading;
using Dazzle.DB;

namespace Dazzle.ResourceProvider
{
	/// <summary>Jobs run one after the other on a background thread; a job is known by its name.</summary>
	public sealed class BackgroundJobList
	{
		public static readonly BackgroundJobList Instance = new BackgroundJobList();

		private readonly LinkedList<KeyValuePair<string, Action>> lowPriorityQueue = new LinkedList<KeyValuePair<string, Action>>();
		private bool running;

		private BackgroundJobList()
		{
		}

		/// <summary>Queues the job; a queued job of the same name gives way to it, and it goes first, since it was asked for again.</summary>
		public void AddToLowPriorityQueueOrReorder(string name, Action job)
		{
			lock (lowPriorityQueue)
			{
				for (LinkedListNode<KeyValuePair<string, Action>> node = lowPriorityQueue.First; node != null; node = node.Next)
				{
					if (node.Value.Key == name)
					{
						lowPriorityQueue.Remove(node);
						break;
					}
				}
				lowPriorityQueue.AddFirst(new KeyValuePair<string, Action>(name, job));
				if (!running)
				{
					running = true;
					ThreadPool.QueueUserWorkItem(delegate { RunJobs(); });
				}
			}
		}

		private void RunJobs()
		{
			while (true)
			{
				KeyValuePair<string, Action> job;
				lock (lowPriorityQueue)
				{
					if (lowPriorityQueue.Count == 0)
					{
						running = false;
						return;
					}
					job = lowPriorityQueue.First.Value;
					lowPriorityQueue.RemoveFirst();
				}
				try
				{
					job.Value();
				}
				catch (Exception e)
				{
					Tracer.Misc.Error(e, "Background job {0} failed", job.Key);
				}
			}
		}
	}
}
