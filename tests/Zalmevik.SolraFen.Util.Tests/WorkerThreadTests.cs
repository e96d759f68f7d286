using System.Threading;
using Xunit;
using Zalmevik.SolraFen.Util.Threading;

namespace Zalmevik.SolraFen.Util.Tests
{
    public class WorkerThreadTests
    {
        class Worker : WorkerThread
        {
            public readonly ManualResetEvent Release = new ManualResetEvent(false);
            public volatile bool Finished;
            public override string Name { get { return "test"; } }
            public override void Run()
            {
                Release.WaitOne();
                Finished = true;
            }
        }

        [Fact]
        public void RunsToFinishInTheBackground()
        {
            Worker worker = new Worker();
            Assert.True(worker.IsTerminated());
            worker.Start();
            Assert.False(worker.IsTerminated());
            worker.Release.Set();
            Assert.True(SpinWait.SpinUntil(worker.IsTerminated, 5000));
            Assert.Equal(WorkerThreadStatusCode.Finish, worker.Status.Code);
            Assert.True(worker.Finished);
        }

        [Fact]
        public void StopInterruptsAWaitingRun()
        {
            Worker worker = new Worker();
            worker.Start();
            Assert.True(worker.Stop(5000));
            Assert.True(worker.IsTerminated());
            Assert.Equal(WorkerThreadStatusCode.Finish, worker.Status.Code);
            // Run was interrupted in its wait and did not go on.
            Assert.False(worker.Finished);
            Assert.Null(worker.Status.LastError);
            worker.Dispose();
            Assert.True(worker.Disposed.Value);
        }

        class InputWorker : WorkerThread
        {
            public readonly WorkerThreadDataWithProgress Progress = new WorkerThreadDataWithProgress(3);
            public override string Name { get { return "inputs"; } }
            public override void Run()
            {
                for (int i = 0; i < Progress.ProgressMax; i++)
                {
                    Progress.CompleteOneInput();
                }
            }
        }

        [Fact]
        public void ProgressCountsTheCompletedInputs()
        {
            InputWorker worker = new InputWorker();
            worker.Start();
            Assert.True(SpinWait.SpinUntil(worker.IsTerminated, 5000));
            Assert.Equal(3, worker.Progress.ProgressVal);
            Assert.InRange(worker.Progress.ProgressVal, worker.Progress.ProgressMin, worker.Progress.ProgressMax);
        }
    }
}
