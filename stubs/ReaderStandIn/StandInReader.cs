// Stand-in for the UHF RFID reader, a device that can't be had here. It listens on
// 127.0.0.1:PORT, serves one connection after another in the text protocol of stubs/AlienRFID2
// and answers from the tags that it is given in its field.
// Usage: mono ReaderStandIn.exe PORT TAGID[@ANTENNA] ...
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml;

namespace ReaderStandIn
{
    public class StandInReader
    {
        private class Tag
        {
            public String ID;
            public int Antenna;
            public String DiscoveryTime;
            public int ReadCount;
        }

        private const String TimeFormat = "yyyy/MM/dd HH:mm:ss.fff";
        private TcpListener mListener;
        private TcpClient mClient;
        private List<Tag> mTags = new List<Tag>();
        private String _tagListFormat = "Text";
        private String[] _antennaSequence = { "0" };
        private Dictionary<String, int> _power = new Dictionary<String, int>();

        /// <param name="tags">tag IDs in hex, each with "@ANTENNA" or on antenna 0</param>
        public StandInReader(int port, IEnumerable<String> tags)
        {
            mListener = new TcpListener(IPAddress.Loopback, port);
            foreach (String tag in tags)
            {
                String[] parts = tag.Split('@');
                mTags.Add(new Tag { ID = parts[0], Antenna = parts.Length > 1 ? int.Parse(parts[1]) : 0 });
            }
        }

        public static void Main(String[] args)
        {
            new StandInReader(int.Parse(args[0]), new List<String>(args).GetRange(1, args.Length - 1)).Start();
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start()
        {
            mListener.Start();
            Thread th = new Thread(new ThreadStart(Serve));
            th.IsBackground = true;
            th.Start();
        }

        /// <summary>
        /// Stops listening and drops the connection being served, as a reader that is switched off.
        /// </summary>
        public void Stop()
        {
            mListener.Stop();
            TcpClient client = mClient;
            if (client != null)
            {
                client.Close();
            }
        }

        private void Serve()
        {
            while (true)
            {
                try
                {
                    mClient = mListener.AcceptTcpClient();
                }
                catch (Exception)
                {
                    // Stop has closed the listener.
                    return;
                }
                try
                {
                    Stream stream = mClient.GetStream();
                    StreamReader reader = new StreamReader(stream, Encoding.ASCII);
                    Boolean loggedIn = false;
                    String command;
                    while ((command = reader.ReadLine()) != null)
                    {
                        String reply = Answer(command.Trim(), ref loggedIn);
                        Console.WriteLine(command + " -> " + reply);
                        byte[] data = Encoding.ASCII.GetBytes(reply + "\0");
                        stream.Write(data, 0, data.Length);
                    }
                }
                catch (Exception e)
                {
                    Console.WriteLine("connection lost: " + e.Message);
                }
                mClient.Close();
            }
        }

        private String Answer(String command, ref Boolean loggedIn)
        {
            String[] words = command.Split(' ');
            if (words[0] == "login")
            {
                // Only the user alien with the password password is accepted here, while a real
                // reader checks the account that is set on it.
                loggedIn = command == "login alien password";
                return loggedIn ? "Login OK" : "Error: wrong user name or password";
            }
            if (!loggedIn)
            {
                return "Error: not logged in";
            }
            String value = command.Contains("=") ? command.Substring(command.IndexOf('=') + 1).Trim() : "";
            if (command.StartsWith("set TagListFormat ="))
            {
                _tagListFormat = value;
                return "TagListFormat = " + value;
            }
            if (command.StartsWith("set AntennaSequence ="))
            {
                _antennaSequence = value.Split(',');
                return "AntennaSequence = " + value;
            }
            if (command.StartsWith("set AntennaPower ="))
            {
                int percent;
                if (words.Length != 5 || !int.TryParse(words[4], out percent) || percent < 0 || percent > 100)
                {
                    return "Error: give an antenna and a power from 0 to 100";
                }
                _power[words[3]] = percent;
                return "AntennaPower = " + value;
            }
            if (command == "get TagList")
            {
                return _tagListFormat == "XML" ? TagListXml() : "Error: only the XML TagListFormat is served";
            }
            if (command.StartsWith("program tag ="))
            {
                List<Tag> seen = Seen();
                if (seen.Count != 1)
                {
                    return "Error: " + seen.Count + " tags in the field, one is needed";
                }
                seen[0].ID = value.Replace(" ", "");
                return "Program Tag = " + value;
            }
            return "Error: unknown or malformed command";
        }

        /// <summary>
        /// The tags on an antenna of the sequence whose power is above 0.
        /// </summary>
        private List<Tag> Seen()
        {
            int power;
            return mTags.FindAll(tag => Array.IndexOf(_antennaSequence, tag.Antenna.ToString()) >= 0
                && (!_power.TryGetValue(tag.Antenna.ToString(), out power) || power > 0));
        }

        /// <summary>
        /// Reports the tags seen, each report counting one read, with the IDs in groups of four.
        /// </summary>
        private String TagListXml()
        {
            StringBuilder xml = new StringBuilder();
            XmlWriterSettings settings = new XmlWriterSettings { Indent = true, OmitXmlDeclaration = true };
            using (XmlWriter writer = XmlWriter.Create(xml, settings))
            {
                writer.WriteStartElement("Alien-RFID-Tag-List");
                String now = DateTime.Now.ToString(TimeFormat);
                foreach (Tag tag in Seen())
                {
                    tag.ReadCount++;
                    if (tag.DiscoveryTime == null)
                    {
                        tag.DiscoveryTime = now;
                    }
                    StringBuilder id = new StringBuilder(tag.ID);
                    for (int i = (id.Length - 1) / 4 * 4; i > 0; i -= 4)
                    {
                        id.Insert(i, ' ');
                    }
                    writer.WriteStartElement("Alien-RFID-Tag");
                    writer.WriteElementString("TagID", id.ToString());
                    writer.WriteElementString("DiscoveryTime", tag.DiscoveryTime);
                    writer.WriteElementString("LastSeenTime", now);
                    writer.WriteElementString("Antenna", tag.Antenna.ToString());
                    writer.WriteElementString("ReadCount", tag.ReadCount.ToString());
                    writer.WriteElementString("Protocol", "2");
                    writer.WriteEndElement();
                }
                writer.WriteEndElement();
            }
            return xml.ToString();
        }
    }
}
