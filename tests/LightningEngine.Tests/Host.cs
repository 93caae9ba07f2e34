using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading;
using LightningEngine;
using Xunit;

// Pipe names are fixed and LightningPath.PROJECT is static, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LightningEngine.Tests
{
    /// <summary>
    /// The host's main thread: runs what is posted to its SynchronizationContext, one at a time.
    /// </summary>
    public sealed class HostThread : SynchronizationContext, IDisposable
    {
        public const int TIMEOUT_MS = 15000;
        readonly BlockingCollection<Action> mQueue = new BlockingCollection<Action>();
        public readonly Thread Thread;
        public Exception Error;

        public HostThread()
        {
            Thread = new Thread(() =>
            {
                SetSynchronizationContext(this);
                foreach (var work in mQueue.GetConsumingEnumerable())
                {
                    try { work(); }
                    catch (Exception e) { Error = Error ?? e; }
                }
            }) { IsBackground = true };
            Thread.Start();
        }

        public override void Post(SendOrPostCallback callback, object state)
        {
            mQueue.Add(() => callback(state));
        }

        /// <summary>
        /// Runs the action on this thread and waits for it; what it throws is thrown here.
        /// </summary>
        public void Run(Action action)
        {
            Exception error = null;
            var done = new ManualResetEventSlim();
            Post(_ => { try { action(); } catch (Exception e) { error = e; } done.Set(); }, null);
            Wait(done);
            if (error != null) throw new AggregateException(error);
        }

        public static void Wait(ManualResetEventSlim done)
        {
            Assert.True(done.Wait(TIMEOUT_MS), "timed out");
        }

        /// <summary>
        /// The thread stays for late posts from pipes that are closing; it is a background thread.
        /// </summary>
        public void Dispose()
        {
            Assert.Null(Error);
        }
    }

    /// <summary>
    /// A sender manager over NamedPipeServer and a receiver over NamedPipeClient, built on a host
    /// thread and connected.
    /// </summary>
    public sealed class ManagerPair : IDisposable
    {
        public readonly HostThread Host = new HostThread();
        public LightningSyncManager Sender;
        public LightningSyncManager Receiver;
        readonly ManualResetEventSlim[] mConnected = { new ManualResetEventSlim(), new ManualResetEventSlim() };

        public ManagerPair(BinarySerializer.SerializerType serializerType = BinarySerializer.SerializerType.DataContractSerializer)
        {
            Host.Run(() =>
            {
                Sender = new LightningSyncManager(new NamedPipeServer());
                Receiver = new LightningSyncManager(new NamedPipeClient());
                var managers = new[] { Sender, Receiver };
                for (int i = 0; i < managers.Length; i++)
                {
                    int side = i;
                    managers[i].AddOnConnectChangeStateListener((m, connect) => { if (connect) mConnected[side].Set(); });
                    managers[i].connect();
                }
            });
            Array.ForEach(mConnected, HostThread.Wait);
            Sender.getPipe().SerializerType = serializerType;
        }

        /// <summary>
        /// Both ends are marked terminated before either closes, so neither reconnect loop goes
        /// round again when the other end drops; a next pair can then take the same pipe names.
        /// </summary>
        public void Dispose()
        {
            Sender.getPipe().mIsTerminated = true;
            Receiver.getPipe().mIsTerminated = true;
            Host.Run(() => { Sender.close(); Receiver.close(); });
            Host.Dispose();
        }
    }

    /// <summary>
    /// LightningPath.PROJECT set to a new temporary folder, removed on Dispose.
    /// </summary>
    public sealed class TempProject : IDisposable
    {
        public readonly string Root = Directory.CreateTempSubdirectory("LightningEngineTest").FullName;

        public TempProject()
        {
            LightningPath.PROJECT = Root;
        }

        public void Dispose()
        {
            LightningPath.PROJECT = "";
            Directory.Delete(Root, true);
        }
    }
}

namespace LightningEngine.Tests
{
    using System.Collections.Generic;

    /// <summary>
    /// Builds game objects as a host does and compares poses.
    /// </summary>
    public static class Scene
    {
        public static LFGameObject NewObject(string name, LFGameObject parent, float x, float y, float z)
        {
            var gameObject = new LFGameObject() { Name = name };
            var transform = gameObject.AddComponent<LFTransform>();
            if (parent != null)
            {
                parent.Transform.AddChild(transform);
            }
            transform.LocalPosition = new LFVector3(x, y, z);
            return gameObject;
        }

        /// <summary>
        /// The game objects each followed by its components, in the order a sender sends them.
        /// </summary>
        public static List<LFObject> WithComponents(params LFGameObject[] gameObjects)
        {
            var objects = new List<LFObject>();
            foreach (var gameObject in gameObjects)
            {
                objects.Add(gameObject);
                objects.AddRange(gameObject.Components);
            }
            return objects;
        }

        public static void Near(float x, float y, float z, LFVector3 actual)
        {
            Assert.True(Math.Abs(x - actual.x) < 1e-4 && Math.Abs(y - actual.y) < 1e-4 && Math.Abs(z - actual.z) < 1e-4,
                "expected (" + x + ", " + y + ", " + z + ") but was (" + actual.x + ", " + actual.y + ", " + actual.z + ")");
        }
    }
}
