using System;
using System.Diagnostics;
using System.Reflection;
using MessagePack;
using MessagePack.Formatters;
using MessagePack.Resolvers;

namespace LightningEngine
{
    /// <summary>
    /// Logging, name checks, value copies and the MessagePack format of saved objects.
    /// </summary>
    public static class LFConvertUtil
    {
        /// <summary>
        /// Characters that a file name may not hold on any host; directory paths may still hold
        /// the separators.
        /// </summary>
        static readonly char[] ILLEGAL_FILE_NAME_CHARS = "\\/:*?\"<>|".ToCharArray();
        static readonly char[] ILLEGAL_DIRECTORY_CHARS = ":*?\"<>|".ToCharArray();

        /// <summary>
        /// The options of every MessagePack payload: files, MessagePack pipe messages and sync
        /// records. Objects keep their runtime type wherever a member is declared as a base class.
        /// </summary>
        public static readonly MessagePackSerializerOptions Options = MessagePackSerializerOptions.Standard.WithResolver(LFResolver.Instance);

        #region Log
        public static void Log(object message, int level = 0)
        {
            Trace.WriteLine(message, "LightningEngine " + level);
        }

        public static void LogError(object message)
        {
            Trace.TraceError(Convert.ToString(message));
        }
        #endregion

        #region Illegal string
        /// <summary>
        /// Strips the characters that a file name may not hold, and control characters.
        /// </summary>
        public static string CheckFileNameIllegalstring(string name)
        {
            return strip(name, ILLEGAL_FILE_NAME_CHARS);
        }

        /// <summary>
        /// Strips the characters that a directory path may not hold, and control characters.
        /// </summary>
        public static string CheckDirectoryIllegalstring2(string path)
        {
            return strip(path, ILLEGAL_DIRECTORY_CHARS);
        }

        static string strip(string str, char[] illegal)
        {
            if (str == null)
            {
                return null;
            }
            System.Text.StringBuilder builder = new System.Text.StringBuilder(str.Length);
            foreach (char c in str)
            {
                if (c >= ' ' && Array.IndexOf(illegal, c) < 0)
                {
                    builder.Append(c);
                }
            }
            return builder.ToString();
        }
        #endregion

        #region Copy and serialize
        /// <summary>
        /// Copies every value of the saved forms along src's class chain into dst, which must be
        /// of src's type or a subclass of it: first the fields not marked NonSerialized and the
        /// fields with a Key, then the Key properties that can be read and written and whose value
        /// the fields did not already give, so no setter runs again for a value in place.
        /// </summary>
        public static void CopyTo(LFObject src, LFObject dst)
        {
            const BindingFlags FLAGS = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            for (Type type = src.GetType(); type != null; type = type.BaseType)
            {
                foreach (FieldInfo field in type.GetFields(FLAGS))
                {
                    if (!field.IsNotSerialized || field.IsDefined(typeof(KeyAttribute), false))
                    {
                        field.SetValue(dst, field.GetValue(src));
                    }
                }
            }
            for (Type type = src.GetType(); type != null; type = type.BaseType)
            {
                foreach (PropertyInfo property in type.GetProperties(FLAGS))
                {
                    if (!property.CanRead || !property.CanWrite || !property.IsDefined(typeof(KeyAttribute), false))
                    {
                        continue;
                    }
                    object value = property.GetValue(src);
                    if (!Equals(value, property.GetValue(dst)))
                    {
                        property.SetValue(dst, value);
                    }
                }
            }
        }

        public static byte[] Serialize(LFObject lfObject)
        {
            return MessagePackSerializer.Serialize<LFObject>(lfObject, Options);
        }

        public static LFObject Deserialize(byte[] data)
        {
            return MessagePackSerializer.Deserialize<LFObject>(data, Options);
        }
        #endregion

        #region Resolver
        /// <summary>
        /// The library's non-sealed MessagePackObject classes go through LFPolymorphicFormatter;
        /// everything else, attributed or not, through the contractless standard resolver.
        /// </summary>
        class LFResolver : IFormatterResolver
        {
            public static readonly LFResolver Instance = new LFResolver();

            public IMessagePackFormatter<T> GetFormatter<T>()
            {
                return FormatterCache<T>.Formatter;
            }

            static class FormatterCache<T>
            {
                public static readonly IMessagePackFormatter<T> Formatter;

                static FormatterCache()
                {
                    Type type = typeof(T);
                    if (type.IsClass && !type.IsSealed && type.Assembly == typeof(LFResolver).Assembly && type.IsDefined(typeof(MessagePackObjectAttribute), false))
                    {
                        Formatter = (IMessagePackFormatter<T>)Activator.CreateInstance(typeof(LFPolymorphicFormatter<>).MakeGenericType(type));
                    }
                    else
                    {
                        Formatter = ContractlessStandardResolver.Instance.GetFormatter<T>();
                    }
                }
            }
        }

        /// <summary>
        /// Writes a value whose runtime type differs from T in MessagePack's typeless form, which
        /// names the type, and any other value as its plain map.
        /// </summary>
        class LFPolymorphicFormatter<T> : IMessagePackFormatter<T> where T : class
        {
            readonly IMessagePackFormatter<T> mPlainFormatter = DynamicObjectResolver.Instance.GetFormatter<T>();

            public void Serialize(ref MessagePackWriter writer, T value, MessagePackSerializerOptions options)
            {
                if (value != null && value.GetType() != typeof(T))
                {
                    TypelessFormatter.Instance.Serialize(ref writer, value, options);
                }
                else
                {
                    mPlainFormatter.Serialize(ref writer, value, options);
                }
            }

            public T Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options)
            {
                if (reader.NextMessagePackType == MessagePackType.Extension)
                {
                    return (T)TypelessFormatter.Instance.Deserialize(ref reader, options);
                }
                return mPlainFormatter.Deserialize(ref reader, options);
            }
        }
        #endregion
    }
}
