/*
 * Accumulates text from a stream and splits it into events that each end with a null character.
 * Raw bytes are decoded as UTF-8 and appended as they arrive, while strings and XML documents
 * pushed on this side get the terminator appended. PopString removes and returns the oldest
 * terminated event and leaves any trailing partial event in place; PopXmlDocument parses that
 * event as XML.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml;
using System.IO;

namespace Cynemex.Comet
{
    class EventBuffer
    {
        // Binary Format
        // Serialized events separated by a null byte
        
        private string data = "";
        private Decoder decoder = Encoding.UTF8.GetDecoder();

        public string Data
        {
            get
            {
                return this.data;
            }
        }

        public void PushBytes(byte[] buffer, int length)
        {
            // Length must lie between 1 and the buffer size; an empty read is rejected rather than
            // ignored.
            if (!(buffer != null && buffer.Length > 0 && length > 0 && length <= buffer.Length))
                throw new ArgumentException();

            // The decoder keeps the start of a multi-byte UTF-8 character split across two reads
            // until the rest arrives.
            char[] chars = new char[this.decoder.GetCharCount(buffer, 0, length)];
            this.decoder.GetChars(buffer, 0, length, chars, 0);
            // No separator is added here, so PopString only finds events whose null terminators
            // arrived within these bytes.
            this.data += new string(chars);
        }

        public void PushBytes(byte[] buffer)
        {
            if (!(buffer != null && buffer.Length > 0))
                throw new ArgumentException();

            this.PushBytes(buffer, buffer.Length);
        }

        public void PushString(string buffer)
        {
            if (!(buffer != null && buffer.Length > 0))
                throw new ArgumentException();

            // An empty string is rejected, so no zero-length event can be queued through this
            // method.
            this.data += buffer + '\0';
        }

        public void PushXmlDocument(XmlDocument buffer)
        {
            if (!(buffer != null && buffer.DocumentElement != null))
                throw new ArgumentException();

            using (StringWriter sw = new StringWriter())
            using (XmlTextWriter xtw = new XmlTextWriter(sw))
            {
                buffer.Save(xtw);
                this.PushString(sw.ToString());
            }
        }

        public string PopString()
        {
            if (this.data.IndexOf('\0') == -1)
                return null;

            // Example: data "a\0b\0c" splits into [a, b, c]; "a" is returned and "b\0c" is kept,
            // so the partial "c" waits for its terminator. Data "a\0" leaves an empty buffer.
            string[] ss = this.data.Split('\0');
            List<string> ls = new List<string>(ss);

            string rets = ls[0];
            ls.RemoveAt(0);

            this.data = String.Join("\0", ls.ToArray());

            return rets;
        }

        public XmlDocument PopXmlDocument()
        {
            // Returns null when no complete event is buffered.
            string s = this.PopString();
            if (s == null)
                return null;

            XmlDocument buffer = new XmlDocument();
            // LoadXml throws on text that is not well-formed XML, and by then the event has
            // already been removed from the buffer.
            buffer.LoadXml(s);
            return buffer;
        }
    }
}
