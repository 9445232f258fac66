/*
 * A clickable WPF label that opens its URL through the shell. It turns red while the mouse is over
 * it and blue again when the mouse leaves. Before opening, the click checks the URL against a list
 * of blocked file extensions. A blocked match opens the file's folder instead and ends the whole
 * application. Links marked as terminators also record the click on the parent procedure and close
 * the form.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Forms;
using System.Windows.Media;

namespace SolVeML
{
    public class Link : System.Windows.Controls.Label
    {
        //Added files, Refer to info dev report 95421 
        private readonly string[] excludedExtension =  {".bat", ".bin"
                                        , ".cmd"
                                        , ".com"
                                        , ".cpl"
                                        , ".exe"
                                        , ".gadget"
                                        , ".inf1"
                                        , ".ins"
                                        , ".inx"
                                        , ".isu"
                                        , ".job"
                                        , ".jse"
                                        , ".lnk"
                                        , ".msc"
                                        , ".msi"
                                        , ".msp"
                                        , ".mst"
                                        , ".paf"
                                        , ".pif"
                                        , ".ps1"
                                        , ".reg"
                                        , ".rgs"
                                        , ".scr"
                                        , ".sct"
                                        , ".shb"
                                        , ".shs"
                                        , ".u3p"
                                        , ".vb"
                                        , ".vbe"
                                        , ".vbs"
                                        , ".vbscript"
                                        , ".ws"
                                        , ".wsf"
                                        , ".wsh"};

        /// <summary>
        /// Used both as the shell target and for the extension check, so it can be a web address or
        /// a file path.
        /// </summary>
        public string URL { get; set; }
        public System.Windows.Forms.ToolTip tooltip { get; set; }
        public Panel ParentPanel { get; set; }
        public int SecurityPartition;
        public int MaxSecurityPartition;
        public TreeNode Treenode { get; set; }
        public bool Terminator { get; set; }

        public Link() 
        { 
        
        }
        /// <summary>
        /// Registers the link with its panel and with the procedure's AllLinks, so
        /// Parent_Panel.ParentForm.ParentProcedure must already be set. Text becomes the label
        /// content, and a terminating link later reports it as Control.
        /// </summary>
        public Link(string url, string Text, bool terminator, Panel Parent_Panel)
        {
            tooltip = null;
            URL = url;
            this.Content = Text;
            this.Foreground = System.Windows.Media.Brushes.Blue;
            this.Cursor = System.Windows.Input.Cursors.Hand;
            this.MouseLeftButtonDown += Link_Click;
            this.MouseEnter += MouseOver;
            this.MouseLeave += Link_MouseLeave;
            Terminator = terminator;
            ParentPanel = Parent_Panel;
            ParentPanel.links.Add(this);
            ParentPanel.ParentForm.ParentProcedure.AllLinks.Add(this);
        }

        private void Link_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
        {
            this.Foreground =  System.Windows.Media.Brushes.Blue;
        }

        private void MouseOver(object sender, EventArgs e)
        {
            this.Foreground = System.Windows.Media.Brushes.Red;
        }

        public void AddToolTip(string Tip)
        {
            // Each call creates a new balloon tooltip that replaces any earlier one. The delays
            // are in milliseconds: it shows after 1000, stays up 5000, and takes 500 to reappear.
            tooltip = new System.Windows.Forms.ToolTip();
            tooltip.AutoPopDelay = 5000;
            tooltip.InitialDelay = 1000;
            tooltip.ReshowDelay = 500;
            tooltip.IsBalloon = true;
            tooltip.ShowAlways = true;
        }

        /// <summary>
        /// The extension check runs before any launch. A match never returns from this method,
        /// because the process exits inside the loop.
        /// </summary>
        private void Link_Click(object sender, EventArgs e)
        {
            //To prevent running files stored inside the Documents folder
            foreach (string extension in excludedExtension)
            {
                
                // Matching ignores case, so "C:\Docs\setup.EXE" matches ".exe". The test is a
                // suffix test on the whole URL string, so "x.vbs" matches ".vbs" but not ".vb".
                if (URL.EndsWith(extension, StringComparison.OrdinalIgnoreCase))
                {
                    MessageBox.Show("Executing this may be a security risk and is not allowed to be run from SolVe Desktop.", "NOT ALLOWED", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                    FileInfo wordDocumentFile = new FileInfo(URL);
                    // Opens the folder that holds the file, here C:\Docs, before Environment.Exit
                    // ends the process with code 0.
                    Process.Start(new ProcessStartInfo(wordDocumentFile.DirectoryName) { UseShellExecute = true });
                    //To end Solve Desktop process
                    System.Environment.Exit(0); 
                    
                    
                }
            }
            try
            {
                // With shell execute on, the operating system chooses the handler: a browser for a
                // web address, or the associated program for a document.
                Process.Start(new ProcessStartInfo(URL) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                // A failed open only shows a message; the terminator handling below still runs.
                MessageBox.Show("Error opening " + URL + ": " + ex.Message, "Torritix Technologies SolVe Desktop", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }

            //if terminating link
            if (Terminator)
            {
                // Records the terminating link, the panel's label, the link text and the URL on
                // the procedure before closing the form. Content must be non-null for ToString.
                ParentPanel.ParentForm.ParentProcedure.TerminatingLink = true;
                ParentPanel.ParentForm.ParentProcedure.Panel = ParentPanel.Label;
                ParentPanel.ParentForm.ParentProcedure.Control = Content.ToString();
                ParentPanel.ParentForm.ParentProcedure.TerminatingLinkURL = URL;
                ParentPanel.ParentForm.Close();
            }
        }
    }
}
