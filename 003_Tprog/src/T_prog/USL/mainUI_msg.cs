/*
 * Routes integer-carrying UI messages to the instances subscribed to their type. Each instance
 * adds itself to a static list when constructed and is never removed; addMsg subscribes it to a
 * type, and sendMsg picks the matching instances under the lock, then raises their onMsg events
 * outside it.
 */
using System.Collections.Generic;

namespace T_prog.USL
{
    /// <summary>
    /// 界面消息: 每个实例以名字登记, addMsg 订阅消息类型, sendMsg 把消息交给所有订阅了该类型的实例的 onMsg
    /// </summary>
    public class mainUI_msg
    {
        public enum MSG_TYPE
        {
            UI_COM_INT0,
            UI_COM_INT1,
        }

        public enum UI_COM_INT
        {
            SYS_INIT_OVER,
        }

        public delegate void msgHandler(MSG_TYPE type, int data);

        private static readonly List<mainUI_msg> mReceivers = new List<mainUI_msg>();

        public readonly string mName;
        private readonly List<MSG_TYPE> mTypes = new List<MSG_TYPE>();
        public event msgHandler onMsg;

        public mainUI_msg(string name)
        {
            mName = name;
            lock (mReceivers)
                mReceivers.Add(this);
        }

        public void addMsg(MSG_TYPE type)
        {
            // Adding a type twice changes nothing, because sendMsg only tests it with Contains.
            lock (mReceivers)
                mTypes.Add(type);
        }

        /// <summary>
        /// 发送消息: 在调用线程上依次交给订阅了 type 的实例
        /// </summary>
        public static void sendMsg(MSG_TYPE type, int data)
        {
            List<mainUI_msg> targets;
            // Delivery walks this copy, so a handler may create instances or call addMsg without
            // altering the list being looped over.
            lock (mReceivers)
                targets = mReceivers.FindAll(r => r.mTypes.Contains(type));
            foreach (mainUI_msg r in targets)
                r.onMsg?.Invoke(type, data);
        }
    }
}
