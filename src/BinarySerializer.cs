/*
 * Converts objects to and from byte arrays in one of two formats picked by SerializerType:
 * MessagePack with the shared LFConvertUtil.Options, or the default DataContractSerializer over
 * binary XML. Both directions work from a runtime Type, so bytes must be read back with the same
 * format and type they were written with.
 */
using MessagePack;
using System;
using System.Linq;
using System.Xml;

namespace LightningEngine
{
    public class BinarySerializer
    {
        public enum SerializerType
        {
            DataContractSerializer,
            MessagePack
        };

        public static object Deserialize(byte[] data, Type type,SerializerType serializerType= SerializerType.DataContractSerializer)
        {
            if(serializerType== SerializerType.MessagePack)
            {
                return MessagePackSerializer.Deserialize(type, data, LFConvertUtil.Options);
            }
            else
            {
                using (var sr = new System.IO.MemoryStream(data))
                {
                    var quotas = new XmlDictionaryReaderQuotas();
                    // The default quota rejects arrays longer than 16384 elements; int.MaxValue
                    // lets large collections load.
                    quotas.MaxArrayLength = int.MaxValue;
                    using (var reader = XmlDictionaryReader.CreateBinaryReader(sr, null, quotas))
                    {
                        var obj = new System.Runtime.Serialization.DataContractSerializer(type).ReadObject(reader);
                        return obj;
                    }
                }
            }
        }
        /*
        　バイナリ化
        */
        public static byte[] Serialize(object target, SerializerType serializerType = SerializerType.DataContractSerializer)
        {
            if (serializerType == SerializerType.MessagePack)
            {
                // Uses the runtime type, not a declared base type, so the reader must pass that
                // same concrete type.
                return MessagePackSerializer.Serialize(target.GetType(), target, LFConvertUtil.Options);
            }
            else
            {
                using (var stream = new System.IO.MemoryStream())
                {
                    using (var writer = XmlDictionaryWriter.CreateBinaryWriter(stream))
                    {
                        new System.Runtime.Serialization.DataContractSerializer(target.GetType()).WriteObject(writer, target);
                        // Pushes buffered binary XML into the stream before ToArray copies it out.
                        writer.Flush();
                        return stream.ToArray();
                    }
                }
            }
        }
    }
}
