/*
 * Runs a sender and a receiver sync manager in one process against a fresh temporary project
 * folder, and walks them through connecting, a CanSendCommand handshake, exporting a three-object
 * prefab and closing. Every manager call is wrapped in MainThreadContext.Run, which queues the
 * work on one background thread that is also the SynchronizationContext the listeners are posted
 * to. Main blocks between steps on events that those listeners set. Each wait is bounded by
 * TIMEOUT_MS, and a timeout ends the whole process with exit code 1.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using LightningEngine;

/// <summary>
/// Plays the host's part: a sender and a receiver LightningSyncManager on one main thread, whose
/// SynchronizationContext runs the listener calls that the managers post to it. With the argument
/// "messagepack" the sender uses the MessagePack serializer.
/// </summary>
static class Program
{
    /// <summary>
    /// Ten seconds per wait, used by every WaitFor, including Run's own wait for its queued work.
    /// </summary>
    const int TIMEOUT_MS = 10000;

    static int Main(string[] args)
    {
        // Only an exact first argument "messagepack" switches the serializer; no argument, or any
        // other, keeps the pipe's default.
        bool messagePack = args.Length > 0 && args[0] == "messagepack";
        // The project root is a new temporary directory, removed with its contents once the run
        // gets to the end.
        LightningPath.PROJECT = Directory.CreateTempSubdirectory("LightningEngine").FullName;
        var host = new MainThreadContext();
        // Counts down once for each manager that reports a connection, so the wait below passes
        // only when both sides are connected.
        var connected = new CountdownEvent(2);
        var answered = new ManualResetEventSlim();
        var imported = new ManualResetEventSlim();
        var processed = new ManualResetEventSlim();
        LightningSyncManager sender = null, receiver = null;

        host.Run(() =>
        {
            sender = new LightningSyncManager(new NamedPipeServer());
            receiver = new LightningSyncManager(new NamedPipeClient());
            sender.AddOnConnectChangeStateListener((m, connect) => { if (connect) connected.Signal(); });
            receiver.AddOnConnectChangeStateListener((m, connect) => { if (connect) connected.Signal(); });
            // All listeners are added before connect is called, so no state change that follows
            // connecting can go unheard.
            receiver.AddOnCompleteImportListener((m, constructor) =>
            {
                // The cast holds because the export below begins with an LFPrefab.
                var prefab = (LFPrefab)constructor.GetLFAsset();
                Console.WriteLine("Receiver built " + prefab.Name + ":");
                foreach (var root in prefab.RootObjects)
                {
                    Print(root.Transform, "  ");
                }
                Console.WriteLine("Imported items: " + prefab.ImportedItems.Count);
                imported.Set();
            });
            sender.SetOnCompleteProcessListener(m =>
            {
                Console.WriteLine("Sender: the receiver completed the process");
                processed.Set();
            });
            sender.connect();
            receiver.connect();
        });
        // Called on the caller's thread, not inside Run, so the main thread stays free to run the
        // connect callbacks.
        WaitFor(connected.WaitHandle, "the connection");
        if (messagePack)
        {
            // Set before the handshake and the export, so both of those go out with the chosen
            // serializer.
            sender.getPipe().SerializerType = BinarySerializer.SerializerType.MessagePack;
        }
        Console.WriteLine("Connected, serializer " + sender.getPipe().SerializerType);

        // The callback gets the manager and whether it may send; the export waits for this answer.
        host.Run(() => sender.CanSendCommand((m, canSend) =>
        {
            Console.WriteLine("CanSendCommand: " + canSend + " (" + m.CanSendCommandStatus + ")");
            answered.Set();
        }));
        WaitFor(answered.WaitHandle, "the CanSendCommand answer");

        host.Run(() =>
        {
            var prefab = new LFPrefab() { Name = "Room" };
            var material = new LFMaterial() { Name = "Wood" };
            // Positions are local: Table sits at (2,0,1) under Floor at the origin and Lamp one
            // unit above Table, which adds up to (2,1,1) for Lamp.
            var floor = NewObject("Floor", null, new LFVector3(0, 0, 0));
            var table = NewObject("Table", floor, new LFVector3(2, 0, 1));
            var lamp = NewObject("Lamp", table, new LFVector3(0, 1, 0));
            table.AddComponent<LFMeshFilter>();
            table.AddComponent<LFMeshRenderer>().SharedMaterials = new[] { material };
            // The material is first in the batch, ahead of the renderer that refers to it, and
            // each game object is followed by its own components.
            var objects = new List<LFObject>() { material };
            foreach (var gameObject in new[] { floor, table, lamp })
            {
                objects.Add(gameObject);
                objects.AddRange(gameObject.Components);
            }

            // BeginCommand, SendCommands and EndCommand run in this order in one main-thread call;
            // the receiver imports into the prefab under the Assets folder.
            sender.BeginCommand(prefab, LightningPath.ASSET);
            sender.SendCommands(objects);
            sender.EndCommand();
        });
        // Both the receiver's import and the sender's complete-process notice must arrive before
        // the pipes are closed.
        WaitFor(imported.WaitHandle, "the import");
        WaitFor(processed.WaitHandle, "the complete-process command");

        host.Run(() =>
        {
            sender.close();
            receiver.close();
        });
        Directory.Delete(LightningPath.PROJECT, true);
        return 0;
    }

    /// <summary>
    /// Each object gets its transform before it is parented, so Print can walk down from Floor
    /// through Children.
    /// </summary>
    static LFGameObject NewObject(string name, LFGameObject parent, LFVector3 localPosition)
    {
        var gameObject = new LFGameObject() { Name = name };
        var transform = gameObject.AddComponent<LFTransform>();
        // A null parent leaves the object as a root.
        parent?.Transform.AddChild(transform);
        transform.LocalPosition = localPosition;
        return gameObject;
    }

    /// <summary>
    /// Depth first, one line per transform, with children indented two more spaces; only the first
    /// shared material's name is printed.
    /// </summary>
    static void Print(LFTransform transform, string indent)
    {
        var p = transform.Position;
        var renderer = transform.GameObject.GetComponent<LFMeshRenderer>();
        Console.WriteLine(indent + transform.GameObject.Name + " at (" + p.x + ", " + p.y + ", " + p.z + ")"
            + (renderer == null ? "" : ", material " + renderer.SharedMaterials[0].Name));
        foreach (var child in transform.Children)
        {
            Print(child, indent + "  ");
        }
    }

    /// <summary>
    /// Exits the process instead of throwing, so a timeout inside Run also ends the program.
    /// </summary>
    static void WaitFor(WaitHandle handle, string what)
    {
        if (!handle.WaitOne(TIMEOUT_MS))
        {
            Console.Error.WriteLine("Timed out waiting for " + what);
            Environment.Exit(1);
        }
    }

    /// <summary>
    /// The host's main thread: runs the callbacks posted to its context one at a time.
    /// </summary>
    class MainThreadContext : SynchronizationContext
    {
        /// <summary>
        /// Post may add from any thread; the single consumer thread runs items one at a time in the
        /// order they were added.
        /// </summary>
        readonly BlockingCollection<Action> mQueue = new BlockingCollection<Action>();

        public MainThreadContext()
        {
            // A background thread does not keep the process alive; the queue is never completed,
            // so the loop runs until exit.
            new Thread(() =>
            {
                // Installing itself here makes this context current for everything run on the
                // thread, including the managers' calls.
                SetSynchronizationContext(this);
                foreach (var work in mQueue.GetConsumingEnumerable())
                {
                    work();
                }
            }) { IsBackground = true }.Start();
        }

        public override void Post(SendOrPostCallback callback, object state)
        {
            mQueue.Add(() => callback(state));
        }

        /// <summary>
        /// Blocks the caller until action has finished on the main thread; calling Run from that
        /// thread itself would wait on its own queue and time out.
        /// </summary>
        public void Run(Action action)
        {
            var done = new ManualResetEventSlim();
            Post(_ => { action(); done.Set(); }, null);
            WaitFor(done.WaitHandle, "the main thread");
        }
    }
}
