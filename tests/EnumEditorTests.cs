/*
 * xUnit tests that drive EnumEditor through a real Form and assert on its items, check states,
 * Value and events, and on pixels it draws. Each test builds a form, shows an editor with a
 * starting value through Show, then changes properties or simulates user checks through Check.
 * Items are read back as text with Texts and as states with States. Drawing is checked by
 * rendering the control to a bitmap and counting pixels of one exact colour.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MelvoVel.UniversalEnumEditor.Tests {

    /// <summary>
    /// One [Flags] enum per integral underlying type, each with bit 0 and the top bit; for signed
    /// types the top bit is MinValue, so Both is a negative number. This tests that the editor
    /// combines and removes bits without sign or width trouble.
    /// </summary>
    [Flags] public enum ByteFlags : byte { None = 0, A = 1, High = 0x80, Both = A | High }
    [Flags] public enum SByteFlags : sbyte { None = 0, A = 1, High = sbyte.MinValue, Both = A | High }
    [Flags] public enum Int16Flags : short { None = 0, A = 1, High = short.MinValue, Both = A | High }
    [Flags] public enum UInt16Flags : ushort { None = 0, A = 1, High = 0x8000, Both = A | High }
    [Flags] public enum Int32Flags { None = 0, A = 1, High = int.MinValue, Both = A | High }
    [Flags] public enum UInt32Flags : uint { None = 0, A = 1, High = 0x80000000, Both = A | High }
    [Flags] public enum Int64Flags : long { None = 0, A = 1, High = long.MinValue, Both = A | High }
    [Flags] public enum UInt64Flags : ulong { None = 0, A = 1, High = 0x8000000000000000, Both = A | High }

    /// <summary>
    /// Second = First gives two names for the value 1, so without combining there are four items
    /// for three distinct values.
    /// </summary>
    public enum Shared { None, First, Second = First, Third }

    // Each test puts the editor on a shown Form, as a program does; a user's check is SetItemChecked
    // followed by Application.DoEvents(), since the control applies it through BeginInvoke.
    public class EnumEditorTests {

        /// <summary>
        /// The form is shown before Value is set, so the control has a handle when it fills its
        /// items and later checks are posted through BeginInvoke. Tests that call Show more than
        /// once add several editors to the same form.
        /// </summary>
        private static EnumEditor Show(Form form, Enum value) {
            var editor = new EnumEditor { Width = 200, Height = 200 };
            form.Controls.Add(editor);
            form.Show();
            editor.Value = value;
            return editor;
        }

        /// <summary>
        /// Tests read Value right after this returns, so without DoEvents they would see the value
        /// from before the posted check was applied.
        /// </summary>
        private static void Check(EnumEditor editor, int index, bool value) {
            editor.SetItemChecked(index, value);
            Application.DoEvents();
        }

        /// <summary>
        /// Items are read as objects and turned to text with ToString, which is the text the tests
        /// compare against enum names.
        /// </summary>
        private static string[] Texts(EnumEditor editor) {
            return editor.Items.Cast<object>().Select(item => item.ToString()).ToArray();
        }

        private static CheckState[] States(EnumEditor editor) {
            // Passes the GetItemCheckState method group as the selector, so the array holds one
            // state per item index from 0 to Count - 1.
            return Enumerable.Range(0, editor.Items.Count).Select(editor.GetItemCheckState).ToArray();
        }

        private static Bitmap Render(EnumEditor editor) {
            var bitmap = new Bitmap(editor.Width, editor.Height);
            editor.DrawToBitmap(bitmap, new Rectangle(Point.Empty, bitmap.Size));
            return bitmap;
        }

        /// <summary>
        /// Compares ToArgb values instead of Color values, because Color equality also compares
        /// whether a colour is named, and GetPixel returns unnamed colours that would never equal
        /// Color.Red.
        /// </summary>
        private static int CountPixels(Bitmap bitmap, Color color) {
            int count = 0;
            for (int x = 0; x < bitmap.Width; x++)
                for (int y = 0; y < bitmap.Height; y++)
                    if (bitmap.GetPixel(x, y).ToArgb() == color.ToArgb()) count++;
            return count;
        }

        [Fact]
        public void ShowsPlainEnumAndRaisesValueChangedOncePerChange() {
            using (var form = new Form()) {
                var editor = Show(form, Vehicles.Cars);
                int changes = 0;
                editor.ValueChanged += (s, e) => changes++;

                Assert.Equal(Enum.GetNames(typeof(Vehicles)), Texts(editor));
                // Cars is at index 1, after None, so only that item is checked.
                Assert.Equal(new[] { 1 }, editor.CheckedIndices.Cast<int>());

                // Setting the value the editor already holds must not raise ValueChanged; only the
                // change to Trucks counts.
                editor.Value = Vehicles.Cars;
                Assert.Equal(0, changes);
                editor.Value = Vehicles.Trucks;
                Assert.Equal(1, changes);
                Assert.Equal(new[] { 3 }, editor.CheckedIndices.Cast<int>());
                Assert.Throws<ArgumentNullException>(() => editor.Value = null);
            }
        }

        [Fact]
        public void ShowsFlagsEnumWithCoveredItemsIndeterminate() {
            using (var form = new Form()) {
                var editor = Show(form, FileShare.ReadWrite);

                Assert.Equal(new[] { "None", "Read", "Write", "ReadWrite", "Delete", "Inheritable" }, Texts(editor));
                // With ReadWrite set, Read and Write are Indeterminate because a checked multi-bit
                // item covers them, not because they were checked on their own.
                Assert.Equal(new[] { CheckState.Unchecked, CheckState.Indeterminate, CheckState.Indeterminate,
                                     CheckState.Checked, CheckState.Unchecked, CheckState.Unchecked }, States(editor));

                // When the value is made of single bits only, those items are fully Checked and no
                // item is Indeterminate.
                editor.Value = FileShare.Read | FileShare.Delete;
                Assert.Equal(new[] { CheckState.Unchecked, CheckState.Checked, CheckState.Unchecked,
                                     CheckState.Unchecked, CheckState.Checked, CheckState.Unchecked }, States(editor));
            }
        }

        [Fact]
        public void CheckingEditsFlagsAndPlainValues() {
            using (var form = new Form()) {
                var flags = Show(form, FileShare.ReadWrite);
                int changes = 0;
                flags.ValueChanged += (s, e) => changes++;

                // Index 4 is Delete, so checking it ORs Delete into ReadWrite; unchecking Read
                // (index 1) then removes only that bit, leaving Write | Delete.
                Check(flags, 4, true);
                Assert.Equal(FileShare.ReadWrite | FileShare.Delete, flags.Value);
                Check(flags, 1, false);
                Assert.Equal(FileShare.Write | FileShare.Delete, flags.Value);
                Assert.Equal(2, changes);

                var plain = Show(form, Vehicles.Cars);
                Check(plain, 3, true);
                Assert.Equal(Vehicles.Trucks, plain.Value);
                Assert.Equal(new[] { 3 }, plain.CheckedIndices.Cast<int>());
                // A plain enum behaves like a radio group: unchecking the checked item is refused,
                // and both Value and the check stay on Trucks.
                Check(plain, 3, false);
                Assert.Equal(Vehicles.Trucks, plain.Value);
                Assert.True(plain.GetItemChecked(3));
            }
        }

        [Fact]
        public void ZeroItemClearsFlagsAndCannotBeUnchecked() {
            using (var form = new Form()) {
                var editor = Show(form, FileShare.ReadWrite);

                // Checking the zero item clears every flag, and unchecking it is refused because
                // no value with fewer flags exists.
                Check(editor, 0, true);
                Assert.Equal(FileShare.None, editor.Value);
                Check(editor, 0, false);
                Assert.Equal(FileShare.None, editor.Value);
                Assert.True(editor.GetItemChecked(0));
            }
        }

        [Fact]
        public void CheckingEditsEveryUnderlyingType() {
            var types = new[] { typeof(ByteFlags), typeof(SByteFlags), typeof(Int16Flags), typeof(UInt16Flags),
                                typeof(Int32Flags), typeof(UInt32Flags), typeof(Int64Flags), typeof(UInt64Flags) };
            using (var form = new Form()) {
                foreach (var type in types) {
                    var editor = Show(form, (Enum)Enum.Parse(type, "A"));

                    // Index 2 adds the top bit to A, giving Both whatever the sign of the
                    // underlying type; unchecking A at index 1 then leaves only High.
                    Check(editor, 2, true);
                    Assert.Equal(Enum.Parse(type, "Both"), editor.Value);
                    Check(editor, 1, false);
                    Assert.Equal(Enum.Parse(type, "High"), editor.Value);

                    // Both has two bits, so single-bit mode hides it and keeps None, A and High.
                    editor.FlagsDisplayMode = EnumEditor.FlagsMode.ShowSingleBitFlagsOnly;
                    Assert.Equal(new[] { "None", "A", "High" }, Texts(editor));
                }
            }
        }

        [Fact]
        public void UnnamedValueShowsAsExtraFirstItem() {
            using (var form = new Form()) {
                // 42 has no name, so the editor puts "42" first and checks it; setting a named
                // value removes that extra item.
                var plain = Show(form, (Vehicles)42);
                Assert.Equal("42", plain.Items[0].ToString());
                Assert.Equal(new[] { 0 }, plain.CheckedIndices.Cast<int>());
                plain.Value = Vehicles.Buses;
                Assert.Equal(Enum.GetNames(typeof(Vehicles)), Texts(plain));
                plain.Value = (Vehicles)42;
                // With "42" at index 0 the names shift by one, so Trucks is at index 4. After a
                // user check the count of 6 shows the extra item is still listed.
                Check(plain, 4, true);
                Assert.Equal(Vehicles.Trucks, plain.Value);
                Assert.Equal(6, plain.Items.Count);

                // 0x21 sets Read and a bit with no name, so the whole value shows as "33". Read at
                // index 2 is Indeterminate, covered by the checked "33" item. Checking Delete at
                // index 5 gives Delete alone rather than Delete ORed with 0x21.
                var flags = Show(form, (FileShare)0x21);
                Assert.Equal("33", flags.Items[0].ToString());
                Assert.Equal(CheckState.Checked, flags.GetItemCheckState(0));
                Assert.Equal(CheckState.Indeterminate, flags.GetItemCheckState(2));
                Check(flags, 5, true);
                Assert.Equal(FileShare.Delete, flags.Value);
                Assert.Equal(6, flags.Items.Count);
            }
        }

        [Fact]
        public void FlagsDisplayModeFiltersByBitCount() {
            using (var form = new Form()) {
                var editor = Show(form, FileShare.ReadWrite);

                // None stays listed in single-bit mode, and Read stays Indeterminate even though
                // the ReadWrite item that covers it is hidden.
                editor.FlagsDisplayMode = EnumEditor.FlagsMode.ShowSingleBitFlagsOnly;
                Assert.Equal(new[] { "None", "Read", "Write", "Delete", "Inheritable" }, Texts(editor));
                Assert.Equal(CheckState.Indeterminate, editor.GetItemCheckState(1));
                // Multi-bit mode lists ReadWrite alone, without None.
                editor.FlagsDisplayMode = EnumEditor.FlagsMode.ShowMultiBitFlagsOnly;
                Assert.Equal(new[] { "ReadWrite" }, Texts(editor));
                editor.FlagsDisplayMode = EnumEditor.FlagsMode.ShowAllFlags;
                Assert.Equal(6, editor.Items.Count);
            }
        }

        [Fact]
        public void CombineSameValueJoinsNames() {
            using (var form = new Form()) {
                var editor = Show(form, Shared.First);
                Assert.Equal(4, editor.Items.Count);

                editor.CombineSameValue = true;
                // The expected joined text is built from Enum.GetNames, so the test does not
                // depend on which of the two equal names comes first.
                var names = Enum.GetNames(typeof(Shared)).Where(name => name == "First" || name == "Second");
                Assert.Equal(new[] { "None", string.Join(" / ", names), "Third" }, Texts(editor));
                Assert.Equal(new[] { 1 }, editor.CheckedIndices.Cast<int>());
                editor.CombineSameValue = false;
                Assert.Equal(4, editor.Items.Count);
            }
        }

        [Fact]
        public void UseRadioButtonsChangesHowPlainEnumsAreDrawn() {
            using (var form = new Form()) {
                var editor = Show(form, Vehicles.Cars);
                var radio = Render(editor);
                editor.UseRadioButtonsForNoFlagEnums = false;
                var checkBoxes = Render(editor);

                // The test only needs the two renders to differ in black pixel count, showing that
                // the drawing of the items changes with this setting.
                Assert.NotEqual(CountPixels(radio, Color.Black), CountPixels(checkBoxes, Color.Black));
            }
        }

        [Fact]
        public void NoUncheckMaskedValuesKeepsIndeterminateItems() {
            using (var form = new Form()) {
                var editor = Show(form, FileShare.ReadWrite);
                editor.NoUncheckMaskedValues = true;

                Check(editor, 1, false);
                Assert.Equal(FileShare.ReadWrite, editor.Value);
                Assert.Equal(CheckState.Indeterminate, editor.GetItemCheckState(1));
            }
        }

        [Fact]
        public void ItemHeightFollowsFontUnlessSet() {
            using (var form = new Form()) {
                var editor = Show(form, Vehicles.Cars);
                int changes = 0;
                editor.ItemHeightChanged += (s, e) => changes++;

                // Without an explicit setting, the height is Font.Height + 3 and follows font
                // changes. A negative value returns the height to that font-based value.
                Assert.Equal(editor.Font.Height + 3, editor.ItemHeight);
                editor.Font = new Font(editor.Font.FontFamily, 20);
                Assert.Equal(editor.Font.Height + 3, editor.ItemHeight);
                editor.ItemHeight = 40;
                Assert.Equal(40, editor.ItemHeight);
                editor.ItemHeight = -5;
                Assert.Equal(editor.Font.Height + 3, editor.ItemHeight);
                Assert.Equal(2, changes);
            }
        }

        [Fact]
        public void SelectedItemIsPaintedInSelectedItemColours() {
            using (var form = new Form()) {
                var editor = Show(form, Vehicles.Cars);
                editor.SelectedItemBackColor = Color.Red;
                editor.SelectedItemForColor = Color.Lime;
                // No item is selected yet, so no pixel is painted in the selected back colour.
                Assert.Equal(0, CountPixels(Render(editor), Color.Red));

                editor.SelectedIndex = 2;
                var bitmap = Render(editor);
                Assert.True(CountPixels(bitmap, Color.Red) > 0);
                Assert.True(CountPixels(bitmap, Color.Lime) > 0);
            }
        }

        [Fact]
        public void ResetToDefaultShowsZeroValue() {
            using (var form = new Form()) {
                var empty = new EnumEditor();
                // With no enum type yet, resetting leaves Value null.
                empty.ResetToDefault();
                Assert.Null(empty.Value);

                var editor = Show(form, (Vehicles)42);
                int changes = 0;
                editor.ValueChanged += (sender, e) => changes++;

                // Resetting from the unnamed 42 sets the zero value None, removes the extra item,
                // checks index 0 and raises ValueChanged once. A second reset changes nothing and
                // raises no event.
                editor.ResetToDefault();
                Assert.Equal(Vehicles.None, editor.Value);
                Assert.Equal(Enum.GetNames(typeof(Vehicles)), Texts(editor));
                Assert.Equal(new[] { 0 }, editor.CheckedIndices.Cast<int>());
                Assert.Equal(1, changes);
                editor.ResetToDefault();
                Assert.Equal(1, changes);
            }
        }
    }
}
