/*
 * Describes one input file as a set of settable properties: source id, label, description, default
 * name and extension, a selection flag and the path to its data file.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;
using Logger;

namespace SolVeML
{
    public class  Xmlconfigfile
    {
        public string Sourceid { get; set; }

        public string Label { get; set; }

        public string Description { get; set; }

        public string DefaultName { get; set; }

        public string DefaultExtension { get; set; }

        public bool IsSelected { get; set; }

        public string PathToDataFile { get; set; }

        public Xmlconfigfile()
        {
            Sourceid = null;
            Label = null;
            Description = null;
            DefaultName = null;
            DefaultExtension = null;
            IsSelected = false;
            // Until a path is assigned, this holds prompt text rather than a file path, so code
            // reading it cannot assume a real file.
            PathToDataFile = "Double-click here to add input file";
        }
    }
}
