/*
 * Carries one message string as event data, set at construction and readable or replaceable later
 * through Message.
 */
namespace Form3
{
    using System;

    public class MyEventArgs : EventArgs
    {
        private string msg;

        public MyEventArgs(string messageData)
        {
            this.msg = messageData;
        }

        public string Message
        {
            get
            {
                return this.msg;
            }
            set
            {
                this.msg = value;
            }
        }
    }
}
