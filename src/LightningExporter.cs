using System.Collections.Generic;

namespace LightningEngine
{
    /// <summary>
    /// Sends a manager's commands to the peer through the manager's pipe, in call order, in the
    /// forms that LightningSyncManager.OnReceivedEvent parses.
    /// </summary>
    public class LightningExporter
    {
        private LightningSyncManager mSyncManager;

        /// <summary>
        /// Objects sent since BeginCommand, reported by the End message.
        /// </summary>
        private int mCommandCount;

        public LightningExporter(LightningSyncManager syncManager)
        {
            mSyncManager = syncManager;
        }

        #region Commands
        /// <summary>
        /// Starts an export: the peer begins importing into the asset, whose directory is
        /// assetPath.
        /// </summary>
        public void BeginCommand(LFAsset lfAsset, string assetPath)
        {
            mCommandCount = 0;
            send(new PipeCommands.SendBegin() { m_LFObjects = new List<LFObject>() { lfAsset }, Message = assetPath });
        }

        public void SendCommand(LFObject lfObject)
        {
            SendCommands(new List<LFObject>() { lfObject });
        }

        public void SendCommands(List<LFObject> lfObjects)
        {
            mCommandCount += lfObjects.Count;
            send(new PipeCommands.SendLFObjects() { m_LFObjects = lfObjects });
        }

        /// <summary>
        /// Sends the object as its serialized bytes, which the peer deserializes on an importer.
        /// </summary>
        public void SendCommandAsync(LFObject lfObject)
        {
            mCommandCount++;
            send(new PipeCommands.SendObject() { mObject = LFConvertUtil.Serialize(lfObject) });
        }

        /// <summary>
        /// "End,count"; the peer adds one for the asset of BeginCommand.
        /// </summary>
        public void SendEndCommand()
        {
            sendMessage("End," + mCommandCount);
        }

        public void CanSendCommand()
        {
            sendMessage("CanSendCommand");
        }

        public void AckCanSendCommand(bool can, BinarySerializer.SerializerType serializerType)
        {
            // Only a manager with a pipe hears the CanSendCommand that this answers.
            mSyncManager.getPipe().SerializerType = serializerType;
            sendMessage("AckCanSendCommand," + can);
        }

        public void SendCompleteProcessCommand()
        {
            sendMessage("CompleteProcess");
        }
        #endregion

        private void sendMessage(string message)
        {
            send(new PipeCommands.SendMessage() { Message = message });
        }

        /// <summary>
        /// The payload is serialized before this returns and the pipe writes messages in the order
        /// they were sent; a failed write is logged.
        /// </summary>
        private void send(object command)
        {
            NamedPipeBase pipe = mSyncManager.getPipe();
            if (pipe == null)
            {
                return;
            }
            pipe.SendCommandAsync(command).ContinueWith(task =>
            {
                LFConvertUtil.LogError("LightningExporter::send " + command.GetType().Name + " " + task.Exception);
            }, System.Threading.Tasks.TaskContinuationOptions.OnlyOnFaulted);
        }
    }
}
