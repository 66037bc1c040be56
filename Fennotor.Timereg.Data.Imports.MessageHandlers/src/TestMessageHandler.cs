/*
 * Stub handler whose Setup does nothing and whose Handle reports success for every message.
 */
using System;

namespace Fennotor.Timereg.Data.Imports.MessageHandlers
{
    public class TestMessageHandler : MessageHandler
    {
        public override void Setup()
        {

        }

        public override bool Handle(int type, Object data, Object parameter = null)
        {
            return true;
        }
    }
}
