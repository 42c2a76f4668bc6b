using System;
using System.IO;
using System.Windows.Forms;

namespace MelvoVel.UniversalEnumEditor.Example {

    // Shows the EnumEditor to a person: one editor on a plain enum, one on a [Flags] enum,
    // and a label with both current values.
    public static class Program {

        /// <summary>
        /// Windows Forms needs its UI thread in a single-threaded apartment.
        /// </summary>
        [STAThread]
        public static void Main() {
            Application.EnableVisualStyles();

            var form = new Form { Text = "UniversalEnumEditor", ClientSize = new System.Drawing.Size(400, 200) };
            var vehicles = new EnumEditor { Left = 10, Top = 10, Width = 180, Height = 140 };
            var fileShare = new EnumEditor { Left = 210, Top = 10, Width = 180, Height = 140 };
            var label = new Label { Left = 10, Top = 160, Width = 380 };

            // One handler serves both editors, so the label always shows both values, whichever
            // one changed.
            EventHandler showValues = (sender, e) => { label.Text = vehicles.Value + " | " + fileShare.Value; };
            vehicles.ValueChanged += showValues;
            fileShare.ValueChanged += showValues;

            form.Controls.Add(vehicles);
            form.Controls.Add(fileShare);
            form.Controls.Add(label);
            // Values are set after the handlers are attached; set before them, a change would not
            // reach the label.
            vehicles.Value = Vehicles.Cars;
            fileShare.Value = FileShare.ReadWrite;

            Application.Run(form);
        }
    }
}
