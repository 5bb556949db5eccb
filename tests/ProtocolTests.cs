/*
 * Checks the comet wire rules without sockets. EventBuffer splits pushed bytes into
 * null-terminated strings and holds an unterminated tail until a later push completes it. An Event
 * must round-trip through Serialize and Deserialize with all five fields intact.
 */
using System;
using System.Text;
using Cynemex.Comet;
using Xunit;

namespace Cynemex.Tests
{
    /// <summary>
    /// The rules of the comet protocol: null-terminated events, serialized as JSON.
    /// </summary>
    public class ProtocolTests
    {
        [Fact]
        public void EventBufferPopsEventsInOrderAndKeepsThePartialTail()
        {
            EventBuffer buffer = new EventBuffer();
            // An empty buffer yields null rather than an empty string.
            Assert.Null(buffer.PopString());
            buffer.PushBytes(Encoding.UTF8.GetBytes("first\0second\0thi"));
            Assert.Equal("first", buffer.PopString());
            Assert.Equal("second", buffer.PopString());
            // The tail thi has no terminator yet, so it stays buffered and null comes back.
            // Pushing rd with a terminator then completes third.
            Assert.Null(buffer.PopString());
            buffer.PushBytes(Encoding.UTF8.GetBytes("rd\0"));
            Assert.Equal("third", buffer.PopString());
            Assert.Null(buffer.PopString());
        }

        [Fact]
        public void EventSurvivesSerializeAndDeserialize()
        {
            Event ev = new Event();
            ev.EventType = EventType.Register;
            ev.Channel = "news";
            ev.CometAuthenticationString = "abc";
            ev.ClientAuthenticationString = "secret";
            // The quote and the accented letter check that such characters survive the round trip
            // unchanged.
            ev.Data = "quote \" and \u00e9";
            Event copy = Event.Deserialize(Event.Serialize(ev));
            Assert.Equal(EventType.Register, copy.EventType);
            Assert.Equal("news", copy.Channel);
            Assert.Equal("abc", copy.CometAuthenticationString);
            Assert.Equal("secret", copy.ClientAuthenticationString);
            Assert.Equal(ev.Data, copy.Data);
        }
    }
}
