using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace AlienLibrary.Tests
{
    /// <summary>
    /// A form running its own message loop, whose method takes the tags as a Windows Forms
    /// program's would: AlienInterface hands them over only through Control.Invoke.
    /// </summary>
    public class TagForm : Form
    {
        public readonly BlockingCollection<List<Alien_RFID_Tag>> Lists = new BlockingCollection<List<Alien_RFID_Tag>>();
        /// <summary>
        /// False once the tags have come on any thread but the form's.
        /// </summary>
        public Boolean OnOwnThread = true;

        public static TagForm Open()
        {
            TagForm form = null;
            ManualResetEvent shown = new ManualResetEvent(false);
            Thread ui = new Thread(() =>
            {
                form = new TagForm();
                form.Shown += (s, e) => shown.Set();
                Application.Run(form);
            });
            ui.IsBackground = true;
            ui.Start();
            // Mono's WinForms can fail to open the X display, and the form's thread then ends.
            Assert.True(shown.WaitOne(10000), "The form was not shown");
            return form;
        }

        public void OnTags(List<Alien_RFID_Tag> tags)
        {
            OnOwnThread &= !InvokeRequired;
            Lists.Add(tags);
        }

        /// <summary>
        /// The next list to come within the time, or null.
        /// </summary>
        public List<Alien_RFID_Tag> Next(int milliseconds = 3000)
        {
            List<Alien_RFID_Tag> tags;
            return Lists.TryTake(out tags, milliseconds) ? tags : null;
        }

        /// <summary>
        /// The first list of a poll that starts after this call, past one that may be on its way;
        /// null when none comes within the time.
        /// </summary>
        public List<Alien_RFID_Tag> Fresh(int milliseconds = 3000)
        {
            Thread.Sleep(150);
            while (Next(0) != null)
            {
            }
            return Next(milliseconds);
        }

        public void CloseOnItsThread()
        {
            Invoke(new MethodInvoker(Close));
        }
    }
}
