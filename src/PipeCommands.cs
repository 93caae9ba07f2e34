/*
 * Defines the message types the pipes carry as public nested classes and maps a header's command
 * name back to one of them by reflection. The match is on the short Name that SendCommandAsync
 * writes, so every message type must be nested here; MessagePack keys are string names.
 */
using LightningEngine;
using MessagePack;
using System;
using System.Collections.Generic;
using System.Reflection;

namespace LightningEngine
{
    /// <summary>
    /// パイプのコマンド
    /// </summary>
    [MessagePackObject]
    public class PipeCommands
    {
        /// <summary>
        /// Linear search on each call; returns null for an unknown name, which RunningAsync then
        /// passes on as the deserialize type.
        /// </summary>
        public static Type GetCommandType(string commandStr)
        {
            var commandTypes = typeof(PipeCommands).GetNestedTypes(BindingFlags.Public);
            foreach (var commandType in commandTypes)
            {
                if (commandType.Name == commandStr)
                {
                    return commandType;
                }
            }

            return null;
        }
        [MessagePackObject]
        public class SendMessage
        {
            //文字送信
            [Key("message")]
            public string Message { get; set; }
        }
        [MessagePackObject]
        public class SendLFObjects
        {
            [Key("lfObjects")]
            public List<LFObject> m_LFObjects;
        }

        [MessagePackObject]
        public class SendBegin
        {
            [Key("lfObjects")]
            public List<LFObject> m_LFObjects;

            //文字送信
            [Key("message")]
            public string Message { get; set; }
        }
        [MessagePackObject]
        public class SendObject
        {
            [Key("object")]
            public Object mObject;
        }
        /// <summary>
        /// Unlike the types above it has no MessagePack attributes, so how it is handled under
        /// MessagePack rests on the resolver in LFConvertUtil.Options.
        /// </summary>
        public class MoveObject
        {
            public float X { get; set; }
        }
        public class GetCurrentPosition
        {
        }
        public class ReturnCurrentPosition
        {
            public float CurrentX { get; set; }
        }
    }
}
