/*
 * Holds one tag entry from the reader's XML tag list. XmlSerializer fills it through the public
 * setters, and it is handed to onGetRFIDTags handlers.
 */
using System;

namespace AlienLibrary
{
    public class Alien_RFID_Tag
    {
        /// <summary>
        /// Empty by default, so the TagID getter's Replace works when the reply has no TagID
        /// element.
        /// </summary>
        private String _tagID = "";
        private String _discoveryTime;
        private String _lastSeenTime;
        /// <summary>
        /// A non-numeric value for an int element makes deserialization throw, and the polling loop
        /// reports that through onGetRFIDTagsFailed.
        /// </summary>
        private int _antenna;
        private int _readCount;
        private int _protocol;

        /// <summary>
        /// XmlSerializer requires this public parameterless constructor.
        /// </summary>
        public Alien_RFID_Tag()
        { 
        
        }

        /// <summary>
        /// The getter removes all spaces, so "E200 3411" reads back as "E2003411"; the setter keeps
        /// the text as given.
        /// </summary>
        public String TagID
        {
            get
            {
                return _tagID.Replace(" ", "");
            }
            set
            {
                _tagID = value;
            }
        }

        public string DiscoveryTime
        {
            get
            {
                return _discoveryTime;
            }
            set
            {
                _discoveryTime = value;
            }
        }

        public string LastSeenTime
        {
            get
            {
                return _lastSeenTime;
            }
            set
            {
                _lastSeenTime = value;
            }
        }

        public int Antenna
        {
            get
            {
                return _antenna;
            }
            set
            {
                _antenna = value;
            }
        }

        public int ReadCount
        {
            get
            {
                return _readCount;
            }
            set
            {
                _readCount = value;
            }
        }


        public int Protocol
        {
            get
            {
                return _protocol;
            }
            set
            {
                _protocol = value;
            }
        }




    }
}
