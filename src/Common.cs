/*
 * Shared types for server functions: a message envelope with a typed payload, result and config
 * models, message-code text, error logging, enum-to-int conversion, a process-wide maintenance
 * flag and an abstract server-function base. A ServerFunction is built with the message types it
 * accepts. SendMsg passes a message to the subclass's IncomingMsg only when its MsgType is in that
 * list. Start and Dispose forward to the subclass's OnStartup and dispose hooks.
 */
using System;

namespace Common.Enum
{
    public enum Functions { PaymentsManager }

    public enum MsgType { Event }
}

namespace Common.Model
{
    public class MsgModels
    {
        public Enum.MsgType MsgType;
        public int MsgSubType;
        public object Model;

        /// <summary>
        /// Returns true with the cast payload when Model is a T; for a null Model or another type,
        /// model is default and the result is false.
        /// </summary>
        public bool TryGetModel<T>(out T model)
        {
            model = Model is T ? (T)Model : default;
            return Model is T;
        }
    }

    public class ServerConfigModel
    {
        public int Id;
    }

    public class ResultModel
    {
        public bool Result;
        public MessageDictionary.MessageCode MessageCode;
    }
}

namespace Common.MessageDictionary
{
    public enum MessageCode { Success, PaymentNotFound }

    public class MessageDictonaryManager
    {
        public static MessageDictonaryManager Instance()
        {
            return new();
        }

        /// <summary>
        /// Gives the enum member name for a known code, so 1 becomes "PaymentNotFound"; an
        /// undefined code comes back as its digits.
        /// </summary>
        public string GetMessage(int code)
        {
            return ((MessageCode)code).ToString();
        }
    }
}

namespace Common.Helper
{
    public static class Logger
    {
        public static void Error(object error, int eventId)
        {
            Console.Error.WriteLine(eventId + ": " + error);
        }
    }
}

namespace Common.Helper.Extention
{
    public static class EnumExtension
    {
        public static int ToInt(this System.Enum value)
        {
            return Convert.ToInt32(value);
        }
    }
}

namespace Common.GlobalProperties
{
    public class GlobalServerProperty
    {
        /// <summary>
        /// Created once when the type loads, so every caller of Instance reads and writes the same
        /// InMaintenance flag.
        /// </summary>
        private static readonly GlobalServerProperty _instance = new();

        public bool InMaintenance;

        public static GlobalServerProperty Instance()
        {
            return _instance;
        }
    }
}

namespace Common.FunctionsHelper
{
    public abstract class ServerFunction : IDisposable
    {
        private readonly Enum.MsgType[] _msgTypes;

        protected ServerFunction(Enum.Functions function, Enum.MsgType[] msgTypes)
        {
            _msgTypes = msgTypes;
        }

        public void Start()
        {
            OnStartup();
        }

        public void SendMsg(Model.MsgModels msg)
        {
            // Messages whose type was not listed at construction are dropped without notice.
            if (Array.IndexOf(_msgTypes, msg.MsgType) >= 0)
            {
                IncomingMsg(msg);
            }
        }

        public void Dispose()
        {
            dispose();
        }

        protected abstract void OnStartup();
        protected abstract void IncomingMsg(Model.MsgModels msg);
        public abstract void Stop();
        protected abstract void dispose();
    }
}
