/*
 * Builds a window whose list keeps one row per tag ID, fed by the AlienInterface that the form
 * owns. On load the handlers are attached first, then Alien_connection is called with no
 * arguments, so the connect outcome and later tag lists all go to this form. Each list passed to
 * ShowTags replaces or adds rows by tag ID. Closing the form disposes the interface.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using AlienLibrary;

namespace TagMonitor
{
    /// <summary>
    /// The library's example: connects to the reader of App.config on load, shows the connection
    /// state and keeps a row a tag, updated as the tags come.
    /// </summary>
    public class TagMonitorForm : Form
    {
        private AlienInterface mAlien = new AlienInterface();
        private Label mState = new Label();
        private ListView mTags = new ListView();

        [STAThread]
        public static void Main()
        {
            Application.Run(new TagMonitorForm());
        }

        public TagMonitorForm()
        {
            Text = "Tag monitor";
            Width = 560;
            mState.Dock = DockStyle.Top;
            mTags.Dock = DockStyle.Fill;
            mTags.View = View.Details;
            mTags.Columns.Add("Tag ID", 200);
            mTags.Columns.Add("Antenna", 70);
            mTags.Columns.Add("Read count", 90);
            mTags.Columns.Add("Last seen", 180);
            Controls.Add(mTags);
            // The Fill list is added before the Top label because WinForms docks the controls
            // added last first, so the label takes its strip and the list fills what is left.
            Controls.Add(mState);
            Load += new EventHandler(TagMonitorForm_Load);
            // The polling thread is a foreground thread: the program ends once it is disposed.
            FormClosed += (sender, e) => mAlien.Dispose();
        }

        private void TagMonitorForm_Load(object sender, EventArgs e)
        {
            // The handlers are attached before Alien_connection because its success or failure
            // event is raised during that call.
            mAlien.onGetRFIDTags += new GetRFIDTagsEventHandler(ShowTags);
            mAlien.onClientConnectSuccess += () => mState.Text = "Connected to the reader";
            mAlien.onClientConnectFailed += () => mState.Text = "Not connected: the reader can't be reached";
            mAlien.Alien_connection();
        }

        /// <summary>
        /// AlienInterface hands the lists to a form's method on the form's thread, as PollingTests
        /// checks, so the ListView is changed directly here.
        /// </summary>
        private void ShowTags(List<Alien_RFID_Tag> tags)
        {
            foreach (Alien_RFID_Tag tag in tags)
            {
                ListViewItem item = new ListViewItem(new[] { tag.TagID, tag.Antenna.ToString(), tag.ReadCount.ToString(), tag.LastSeenTime });
                // The row's key is the tag ID, so IndexOfKey finds it on a later list. For
                // example, tag 1234 reported twice gives one row, whose read count goes from 1 to
                // 2.
                item.Name = tag.TagID;
                int index = mTags.Items.IndexOfKey(tag.TagID);
                if (index < 0)
                {
                    mTags.Items.Add(item);
                }
                else
                {
                    mTags.Items[index] = item;
                }
            }
        }
    }
}
