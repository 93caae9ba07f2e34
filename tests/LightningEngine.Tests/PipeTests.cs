/*
 * Exercises, with xUnit, the named-pipe link between NamedPipeServer and NamedPipeClient, both
 * binary serializers, the CanSendCommand handshake between two LightningSyncManagers, a prefab
 * sent over the pipe and rebuilt on the peer, a prefab imported from written files, and how
 * imports handle bad files and the End count. Manager work is handed to a shared host thread
 * through Host.Run. The test thread then blocks on events that listeners set. Every wait uses the
 * one TIMEOUT, so a link or listener that never answers fails the test instead of hanging it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using LightningEngine;
using Xunit;

namespace LightningEngine.Tests
{
    /// <summary>
    /// Jobs 1 to 5: the pipe link, the serializers, the send handshake, a prefab over the pipe
    /// and a prefab saved to files; then the import rules they rest on.
    /// </summary>
    public class PipeTests
    {
        /// <summary>
        /// InlineData needs compile-time constants, so the two serializer choices are named here
        /// once for every theory in the class.
        /// </summary>
        const BinarySerializer.SerializerType DATA_CONTRACT = BinarySerializer.SerializerType.DataContractSerializer;
        const BinarySerializer.SerializerType MESSAGE_PACK = BinarySerializer.SerializerType.MessagePack;
        /// <summary>
        /// Built from HostThread.TIMEOUT_MS so waits here and HostThread.Wait give up after the
        /// same time.
        /// </summary>
        static readonly TimeSpan TIMEOUT = TimeSpan.FromMilliseconds(HostThread.TIMEOUT_MS);

        #region Job 1: pipe link
        /// <summary>
        /// The header's serializer number makes the client read the server's payload with it and
        /// answer with it.
        /// </summary>
        [Theory]
        [InlineData(DATA_CONTRACT)]
        [InlineData(MESSAGE_PACK)]
        public async Task PipeLink_DeliversCommandsRepliesAndStop(BinarySerializer.SerializerType serializerType)
        {
            // Only the server is given a serializer; the client keeps its default and must take
            // the server's choice from the header, which the check on client.SerializerType
            // proves.
            var server = new NamedPipeServer() { SerializerType = serializerType };
            var client = new NamedPipeClient();
            // One signal per end: the count reaches zero only when both server and client have
            // reported a connect.
            var connected = new CountdownEvent(2);
            var clientLost = new ManualResetEventSlim();
            var serverLost = new ManualResetEventSlim();
            // A disconnect on the server side sets serverLost, which the client's disconnect
            // handler waits on before it reconnects.
            server.addOnConnectListener((p, connect) => { if (connect) connected.Signal(); else serverLost.Set(); });
            // The client goes on only after the server has let go of the old link: on this
            // platform a pipe server that is still open takes a connection and then drops it.
            client.addOnConnectListener((p, connect) => { if (connect) connected.Signal(); else { clientLost.Set(); serverLost.Wait(TIMEOUT); Thread.Sleep(200); } });
            // Continuations run asynchronously so the awaiting test code does not go on inside the
            // client's receive handler.
            var moved = new TaskCompletionSource<object>(TaskCreationOptions.RunContinuationsAsynchronously);
            // When set, the client answers with the request id string itself, an object that is no
            // pipe command, to test how the server takes an unreadable reply.
            bool unreadableReply = false;
            client.mReceivedEvent += (s, e) =>
            {
                // A position request is answered under the same RequestId so the server's
                // SendCommandWaitAsync can pair the reply with its request.
                if (e.CommandType == typeof(PipeCommands.GetCurrentPosition))
                {
                    object answer = new PipeCommands.ReturnCurrentPosition() { CurrentX = 4.5f };
                    client.SendCommandAsync(unreadableReply ? e.RequestId : answer, e.RequestId);
                }
                else
                {
                    // Any other command, here MoveObject, completes the pending wait with its
                    // payload.
                    moved.TrySetResult(e.Data);
                }
            };

            // The serializer is part of the pipe name so the two theory cases never share a pipe.
            server.Start("LightningEngineTest_Link" + serializerType);
            client.Start("LightningEngineTest_Link" + serializerType);
            // Both connect listeners must fire before anything is sent.
            Assert.True(connected.Wait(TIMEOUT));

            await server.SendCommandAsync(new PipeCommands.MoveObject() { X = 2.0f });
            Assert.Equal(2.0f, ((PipeCommands.MoveObject)await moved.Task.WaitAsync(TIMEOUT)).X);
            Assert.Equal(serializerType, client.SerializerType);

            object reply = null;
            // The callback stores the reply; the task ends when the reply arrives, e.g. CurrentX
            // 4.5 from the client handler.
            await server.SendCommandWaitAsync(new PipeCommands.GetCurrentPosition(), r => reply = r).WaitAsync(TIMEOUT);
            Assert.Equal(4.5f, ((PipeCommands.ReturnCurrentPosition)reply).CurrentX);
            // A reply that is no command reads as null and still ends the wait.
            unreadableReply = true;
            // Same request, but the client now sends its request id string, so the callback gets
            // null and the wait still completes.
            await server.SendCommandWaitAsync(new PipeCommands.GetCurrentPosition(), r => reply = r).WaitAsync(TIMEOUT);
            Assert.Null(reply);

            // Started again at once after Stop, either end links up again.
            foreach (NamedPipeBase end in new NamedPipeBase[] { server, client })
            {
                // Re-arm both connect signals for this round's reconnect.
                connected.Reset(2);
                // Cleared so the client's disconnect handler waits for this round's server drop
                // rather than passing on the previous one.
                serverLost.Reset();
                // Stop and an immediate Start under the same name; on the first pass the server
                // restarts, on the second the client does.
                end.Stop();
                end.Start("LightningEngineTest_Link" + serializerType);
                Assert.True(connected.Wait(TIMEOUT));
                // The previous source is already completed, so a fresh one is needed to catch this
                // round's MoveObject.
                moved = new TaskCompletionSource<object>(TaskCreationOptions.RunContinuationsAsynchronously);
                await server.SendCommandAsync(new PipeCommands.MoveObject() { X = 3.0f });
                Assert.Equal(3.0f, ((PipeCommands.MoveObject)await moved.Task.WaitAsync(TIMEOUT)).X);
                // The client is back to reading, so its next Stop ends that read.
                await Task.Delay(200);
            }
            // Earlier rounds set clientLost; clearing it makes the check below see only the drop
            // caused by the final server Stop.
            clientLost.Reset();

            // Marked terminated first, the client hears the drop but makes no reconnect pass that
            // a later test's server on the same name could meet.
            client.mIsTerminated = true;
            // With the server gone the client's disconnect listener sets clientLost, and
            // mIsConnected must read false.
            server.Stop();
            Assert.True(clientLost.Wait(TIMEOUT));
            Assert.False(client.mIsConnected);
            client.Stop();
        }

        /// <summary>
        /// A header that arrives in two parts is read whole.
        /// </summary>
        [Fact]
        public async Task PipeLink_ReadsAHeaderThatArrivesInParts()
        {
            // Default serializer: the test writes raw frames by hand and serializes the payload
            // with the default Serialize overload.
            var server = new NamedPipeServer();
            var received = new TaskCompletionSource<DataReceivedEventArgs>();
            server.mReceivedEvent += (s, e) => received.TrySetResult(e);
            server.Start("LightningEngineTest_Parts");
            // The test plays the client by hand: it connects to the server's pipe and also opens a
            // pipe named with "receive" appended, which the server connects to for its own sends.
            using (var toServer = new NamedPipeClientStream(".", "LightningEngineTest_Parts", PipeDirection.InOut))
            using (var fromServer = new NamedPipeServerStream("LightningEngineTest_Partsreceive", PipeDirection.InOut, 1))
            {
                toServer.Connect(HostThread.TIMEOUT_MS);
                await fromServer.WaitForConnectionAsync().WaitAsync(TIMEOUT);
                // The header holds the command type name, the request id and a serializer number,
                // separated by '|'.
                byte[] header = Encoding.UTF8.GetBytes("MoveObject|request-1|0");
                byte[] payload = BinarySerializer.Serialize(new PipeCommands.MoveObject() { X = 3.0f });

                // The first write holds a two-byte length prefix {0, 22} and only the first 5 of
                // the 22 header bytes ("MoveO"). The 200 ms pause lets the server's read return
                // that short piece.
                await toServer.WriteAsync(new byte[] { 0, (byte)header.Length }.Concat(header.Take(5)).ToArray());
                await Task.Delay(200);
                // The rest: 17 header bytes, then a four-byte payload length from BitConverter,
                // then the payload. The server must join both writes into one whole header.
                await toServer.WriteAsync(header.Skip(5).Concat(BitConverter.GetBytes(payload.Length)).Concat(payload).ToArray());

                var e = await received.Task.WaitAsync(TIMEOUT);
                // Type and request id parsed from the header as it was split across the writes.
                Assert.Equal((typeof(PipeCommands.MoveObject), "request-1"), (e.CommandType, e.RequestId));
                Assert.Equal(3.0f, ((PipeCommands.MoveObject)e.Data).X);
                server.Stop();
            }
        }
        #endregion

        #region Job 2: serializers
        /// <summary>
        /// Every PipeCommands type must survive Serialize and Deserialize with both serializers,
        /// and list members typed as LFObject must come back as their runtime types.
        /// </summary>
        [Theory]
        [InlineData(DATA_CONTRACT)]
        [InlineData(MESSAGE_PACK)]
        public void EveryCommand_RoundTripsWithRuntimeTypes(BinarySerializer.SerializerType serializerType)
        {
            // Lamp at local position (1, 2, 3) with no parent; it carries a transform, which
            // WithComponents yields after the object.
            var lamp = Scene.NewObject("Lamp", null, 1, 2, 3);
            var prefab = new LFPrefab() { Name = "Room" };

            // SendBegin carries an LFPrefab in a list of LFObject; it must come back as LFPrefab
            // with the same Guid.
            var begin = RoundTrip(new PipeCommands.SendBegin() { m_LFObjects = new List<LFObject>() { prefab }, Message = "Assets" }, serializerType);
            Assert.Equal(prefab.Guid, Assert.IsType<LFPrefab>(Assert.Single(begin.m_LFObjects)).Guid);
            Assert.Equal("Assets", begin.Message);

            var scene = new LFScene();
            // The POV added to RecordSettings must come back as a single LFRecordPov in
            // mRecordPovs.mRecordItems.
            scene.RecordSettings.Add(new LFPOV());
            // List order: lamp object, its transform, then the scene, as the index checks below
            // expect.
            var objects = RoundTrip(new PipeCommands.SendLFObjects() { m_LFObjects = Scene.WithComponents(lamp).Append(scene).ToList() }, serializerType).m_LFObjects;
            Assert.Equal("Lamp", Assert.IsType<LFGameObject>(objects[0]).Name);
            Assert.Equal(lamp.Transform.Guid, objects[1].Guid);
            Scene.Near(1, 2, 3, Assert.IsType<LFTransform>(objects[1]).LocalPosition);
            Assert.IsType<LFRecordSettings.LFRecordPovs.LFRecordPov>(Assert.Single(Assert.IsType<LFScene>(objects[2]).RecordSettings.mRecordPovs.mRecordItems));

            Assert.Equal("End,3", RoundTrip(new PipeCommands.SendMessage() { Message = "End,3" }, serializerType).Message);
            Assert.Equal(new byte[] { 1, 2, 3 }, RoundTrip(new PipeCommands.SendObject() { mObject = new byte[] { 1, 2, 3 } }, serializerType).mObject);
            Assert.Equal(2.5f, RoundTrip(new PipeCommands.MoveObject() { X = 2.5f }, serializerType).X);
            Assert.NotNull(RoundTrip(new PipeCommands.GetCurrentPosition(), serializerType));
            Assert.Equal(7.0f, RoundTrip(new PipeCommands.ReturnCurrentPosition() { CurrentX = 7.0f }, serializerType).CurrentX);
        }

        /// <summary>
        /// Serializes with the chosen serializer and reads back as the declared type T, cast to T
        /// for the field checks.
        /// </summary>
        static T RoundTrip<T>(T command, BinarySerializer.SerializerType serializerType)
        {
            return (T)BinarySerializer.Deserialize(BinarySerializer.Serialize(command, serializerType), typeof(T), serializerType);
        }

        /// <summary>
        /// Members declared as a base class keep the runtime type of what they hold in the file
        /// format.
        /// </summary>
        [Fact]
        public void FileFormat_KeepsRuntimeTypesOfBaseClassMembers()
        {
            var lamp = Scene.NewObject("Lamp", null, 0, 0, 0);
            lamp.AddComponent<LFMeshFilter>();
            // The prefab holds the lamp's components, a transform and a mesh filter, through a
            // member declared as a base type.
            var prefab = new LFPrefab() { Name = "Room", Components = lamp.Components, Objects = new List<LFGameObject>() { lamp } };

            // LFConvertUtil is the file format; its result must come back as an LFPrefab.
            var loaded = Assert.IsType<LFPrefab>(LFConvertUtil.Deserialize(LFConvertUtil.Serialize(prefab)));

            // Order and concrete types must both survive: transform first, mesh filter second.
            Assert.Equal(new[] { typeof(LFTransform), typeof(LFMeshFilter) }, loaded.Components.Select(c => c.GetType()));
            Assert.Equal("Lamp", Assert.Single(loaded.Objects).Name);
        }
        #endregion

        #region Job 3: send handshake
        /// <summary>
        /// Runs the handshake twice: first with no listener on the receiver, where the default
        /// answer must give OK, then with a listener that answers itself.
        /// </summary>
        [Fact]
        public void CanSendCommand_IsAnsweredByDefaultOrByThePeersListener()
        {
            using (var pair = new ManagerPair())
            {
                bool listenerAsked = false;
                foreach (bool withListener in new[] { false, true })
                {
                    if (withListener)
                    {
                        // The listener answers through the receiver's exporter with the pipe's
                        // serializer type and returns true after answering.
                        pair.Host.Run(() => pair.Receiver.SetOnSendAckCanCommandListener(m =>
                        {
                            listenerAsked = true;
                            m.getExporter().AckCanSendCommand(true, m.getPipe().SerializerType);
                            return true;
                        }));
                    }
                    var heard = new ManualResetEventSlim();
                    bool canSend = false;
                    // CanSendCommand runs on the host thread; right after the call, before the
                    // peer answers, the status must be Waiting.
                    pair.Host.Run(() =>
                    {
                        pair.Sender.CanSendCommand((m, can) => { canSend = can; heard.Set(); });
                        Assert.Equal(LightningSyncManager.CanSendCommandState.Waiting, pair.Sender.CanSendCommandStatus);
                    });
                    // Blocks the test thread until the callback sets heard or the timeout passes.
                    HostThread.Wait(heard);
                    Assert.True(canSend);
                    Assert.Equal(LightningSyncManager.CanSendCommandState.OK, pair.Sender.CanSendCommandStatus);
                    // On the first pass no listener exists, so the flag stays false; on the second
                    // the listener must have been asked.
                    Assert.Equal(withListener, listenerAsked);
                }
            }
        }
        #endregion

        #region Job 4: a prefab over the pipe
        [Theory]
        [InlineData(DATA_CONTRACT)]
        [InlineData(MESSAGE_PACK)]
        public void Prefab_IsExportedAndRebuiltOnThePeer(BinarySerializer.SerializerType serializerType)
        {
            using (var pair = new ManagerPair(serializerType))
            {
                // Collects the thread each import listener ran on; every entry must be the host
                // thread.
                var threads = new List<Thread>();
                var imported = new ManualResetEventSlim();
                var processed = new ManualResetEventSlim();
                LFPrefab built = null;
                // importCount and commandCount come from GetProgress at completion;
                // importListenerCount counts per-item import calls. All three are expected to
                // agree.
                int importCount = 0, commandCount = 0, importListenerCount = 0;
                var material = new LFMaterial() { Name = "Wood" };
                pair.Host.Run(() =>
                {
                    pair.Receiver.AddOnBeginImportListener((m, c) => threads.Add(Thread.CurrentThread));
                    pair.Receiver.AddOnImportListener((m, item) => { threads.Add(Thread.CurrentThread); importListenerCount++; });
                    pair.Receiver.AddOnCompleteImportListener((m, c) =>
                    {
                        threads.Add(Thread.CurrentThread);
                        built = (LFPrefab)c.GetLFAsset();
                        m.GetProgress(out importCount, out commandCount);
                        imported.Set();
                    });
                    // processed is set when the sender finishes its side; the test waits for this
                    // and the import.
                    pair.Sender.SetOnCompleteProcessListener(m => processed.Set());

                    // Floor is turned 90° about up, so Table's local (2,0,0) lies at world (1,0,-2).
                    var floor = Scene.NewObject("Floor", null, 1, 0, 0);
                    floor.Transform.LocalRotation = LFQuaternion.AngleAxis(90, LFVector3.up);
                    var table = Scene.NewObject("Table", floor, 2, 0, 0);
                    // Chair's local (0, 0, 3) turned 90° about up becomes (3, 0, 0), plus Floor's
                    // (1, 0, 0), so world (4, 0, 0).
                    var chair = Scene.NewObject("Chair", floor, 0, 0, 3);
                    table.AddComponent<LFMeshFilter>();
                    // The same material instance is referred to by the renderer and sent on its
                    // own, so the rebuilt renderer must carry its Guid and name.
                    table.AddComponent<LFMeshRenderer>().SharedMaterials = new[] { material };
                    var lod = new LFLOD();
                    // The LOD points at the table's renderer; after import the LOD group must
                    // point at the rebuilt renderer instance, not a copy.
                    lod.SetLFMeshRenderer(new[] { table.GetComponent<LFMeshRenderer>() });
                    floor.AddComponent<LFLODGroup>().SetLODs(new[] { lod });

                    // Opens the prefab import named "Room" in "Assets" on the peer.
                    pair.Sender.BeginCommand(new LFPrefab() { Name = "Room" }, "Assets");
                    // Children and their components go before their parent, chair before table,
                    // yet the rebuilt children are expected as Table then Chair.
                    pair.Sender.SendCommands(Scene.WithComponents(chair, table));
                    pair.Sender.SendCommand(material);
                    foreach (var lfObject in Scene.WithComponents(floor))
                    {
                        // The floor's items go through SendCommandAsync, mixed with the
                        // synchronous sends above.
                        pair.Sender.SendCommandAsync(lfObject);
                    }
                    pair.Sender.EndCommand();
                });
                HostThread.Wait(imported);
                HostThread.Wait(processed);

                Assert.All(threads, t => Assert.Same(pair.Host.Thread, t));
                var root = Assert.Single(built.RootObjects);
                Assert.Equal("Floor", root.Name);
                Assert.Equal(new[] { "Table", "Chair" }, root.Transform.Children.Select(c => c.GameObject.Name));
                var builtTable = root.Transform.GetChild(0).GameObject;
                Assert.Equal(new[] { typeof(LFTransform), typeof(LFMeshFilter), typeof(LFMeshRenderer) }, builtTable.Components.Select(c => c.GetType()));
                Assert.Equal("Wood", builtTable.GetComponent<LFMeshRenderer>().SharedMaterials[0].Name);
                Assert.Equal(material.Guid, builtTable.GetComponent<LFMeshRenderer>().SharedMaterials[0].Guid);
                Scene.Near(1, 0, -2, builtTable.Transform.Position);
                Scene.Near(4, 0, 0, root.Transform.GetChild(1).Position);
                Assert.Same(builtTable.GetComponent<LFMeshRenderer>(), root.GetComponent<LFLODGroup>().mLFLODs[0].lfMeshRenderers[0]);
                // After import, every component on the root and its direct children must be
                // enabled.
                Assert.All(built.RootObjects.Concat(root.Transform.Children.Select(c => c.GameObject)).SelectMany(o => o.Components), c => Assert.True(c.enabled));
                Assert.Equal(4, built.ImportedItems.Count);
                // Ten objects are sent (chair 2, table 4, material 1, floor 3), so the expected
                // count of 11 takes in more than the objects.
                Assert.Equal(11, commandCount);
                Assert.Equal(commandCount, importCount);
                Assert.Equal(commandCount, importListenerCount);
            }
        }
        #endregion

        #region Job 5: files
        [Fact]
        public async Task SavedPrefab_IsImportedFromItsFiles()
        {
            using (var project = new TempProject())
            using (var pair = new ManagerPair())
            {
                // The prefab lives in the asset directory under TempProject's root.
                var prefab = new LFPrefab(LightningPath.ASSET, "Room");
                var floor = Scene.NewObject("Floor", null, 0, 1, 0);
                var table = Scene.NewObject("Table", floor, 2, 0, 0);
                var objects = Scene.WithComponents(floor, table);
                foreach (var lfObject in objects)
                {
                    // Clearing directory and file name makes each object's path fall back to
                    // LIBRARY_METADATA and a folder named after the first two characters of its
                    // Guid, as the StartsWith check shows.
                    lfObject.RelativeDirectoryName = null;
                    lfObject.FileName = null;
                }
                prefab.Write();
                var written = new ManualResetEventSlim();
                bool writeSucceeded = false;
                var writer = new LightningFileWriter();
                // Success counts only when the listener gets the very list instance that was
                // passed in.
                writer.AddOnFileWriteCompletedListener((w, items, mode, success) => { writeSucceeded = success && items == objects; written.Set(); });
                writer.fileWrite(objects, LightningFileWriter.WriteMode.FILE);
                HostThread.Wait(written);
                Assert.True(writeSucceeded);
                // An empty list must report failure before fileWrite returns, since no wait
                // follows; otherwise the flag would still hold true from the first write.
                writer.fileWrite(new List<LFObject>(), LightningFileWriter.WriteMode.FILE);
                Assert.False(writeSucceeded);
                Assert.StartsWith(LightningPath.LIBRARY_METADATA + Path.DirectorySeparatorChar + floor.Guid.ToString().Substring(0, 2), floor.GetRelativePath());

                var imported = new ManualResetEventSlim();
                LFPrefab built = null;
                pair.Host.Run(() =>
                {
                    pair.Receiver.AddOnCompleteImportListener((m, c) => { built = (LFPrefab)c.GetLFAsset(); imported.Set(); });
                    // Import starts from the prefab's file on disk; the objects then come in one
                    // by one.
                    pair.Receiver.beginImport(prefab.GetAbsolutePath(), false);
                    // The first object is imported by absolute path on the receiver itself.
                    pair.Receiver.import(objects[0].GetAbsolutePath());
                    // With four objects (floor, its transform, table, its transform), the End
                    // count given is 5.
                    pair.Receiver.endImport(objects.Count + 1);
                });
                // The other objects reach the receiver as "Import,<relative path>" messages sent
                // over the pipe.
                foreach (var lfObject in objects.Skip(1))
                {
                    await pair.Sender.getPipe().SendCommandAsync(new PipeCommands.SendMessage() { Message = "Import," + lfObject.GetRelativePath() });
                }
                HostThread.Wait(imported);

                Assert.Equal("Room", built.Name);
                var root = Assert.Single(built.RootObjects);
                Assert.Equal(floor.Guid, root.Guid);
                // Table's local (2, 0, 0) under an unrotated Floor at (0, 1, 0) gives world (2, 1,
                // 0).
                Scene.Near(2, 1, 0, Assert.Single(root.Transform.Children).Position);

                // Delete must report true and remove the prefab's file.
                Assert.True(prefab.Delete());
                Assert.False(File.Exists(prefab.GetAbsolutePath()));
            }
        }
        #endregion

        #region Import rules
        /// <summary>
        /// Files that are missing or don't deserialize reach the error listeners with their path
        /// and count as imports of nothing; the import completes once the End count is met.
        /// </summary>
        [Fact]
        public void Import_CompletesAtTheEndCount_AndReportsBadFiles()
        {
            // No pipe here: a single manager built with null runs on its own host thread.
            using (var project = new TempProject())
            using (var host = new HostThread())
            {
                string missing = Path.Combine(project.Root, "missing.obj");
                string broken = Path.Combine(project.Root, "broken.obj");
                // Bytes that do not deserialize as an LFObject file.
                File.WriteAllBytes(broken, new byte[] { 0xc1, 1, 2 });
                var errors = new List<string>();
                int completed = 0;
                host.Run(() =>
                {
                    var manager = new LightningSyncManager(null);
                    manager.AddOnImportErrorListener((m, path) => errors.Add(path));
                    manager.AddOnCompleteImportListener((m, c) => completed++);
                    var floor = Scene.NewObject("Floor", null, 0, 0, 0);

                    // The import starts from an in-memory prefab rather than a file path.
                    manager.beginImport(new LFPrefab() { Name = "Room" }, false);
                    manager.import(missing);
                    manager.import(broken);
                    manager.import(floor);
                    // Before endImport there is no End count, so progress reports not complete.
                    Assert.False(manager.GetProgress(out int count, out int commandCount));
                    // Three imports are in when the End count of 3 is given, yet nothing completes
                    // here; the next import below completes it exactly once.
                    manager.endImport(3);
                    Assert.Equal(0, completed);
                    manager.import(floor.Transform);
                    Assert.Equal(1, completed);
                });
                // Both bad files reach the error listener with their full paths, in import order.
                Assert.Equal(new[] { missing, broken }, errors);
            }
        }
        #endregion
    }
}
