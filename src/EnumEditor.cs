/*
 * Shows the named values of whichever enum is assigned to Value as an owner-drawn checked list,
 * and turns the user's clicks back into a new enum value. Assigning a value of a new enum type
 * inspects that type once: whether it has the Flags attribute, whether zero has a name, and which
 * integer type to parse. It then rebuilds the item list. Every later value change goes through
 * DisplayValue, which rewrites all check states. Clicks arrive in OnItemCheck, which vetoes some
 * changes and defers the rest through BeginInvoke to ItemChecked, where the value is recomputed,
 * redisplayed and announced through ValueChanged. The _allowItemsInsertDelete and _displayingValue
 * flags let the control's own list edits and check changes through, while WndProc filters outside
 * item edits and OnItemCheck ignores programmatic check changes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using System.Windows.Forms.VisualStyles;

namespace MelvoVel.UniversalEnumEditor {

    [DefaultEvent("ValueChanged")]
    public class EnumEditor : CheckedListBox {

        /// <summary>
        /// Read only by the list builders, and only for enums marked with the Flags attribute. A
        /// zero-valued name counts as single-bit, because HasMultipleBits returns false for zero,
        /// so it is listed in ShowSingleBitFlagsOnly mode but not in ShowMultiBitFlagsOnly mode.
        /// </summary>
        public enum FlagsMode {

            ShowAllFlags, // Displays all Flags
            ShowSingleBitFlagsOnly, // Only displays flags with values that have a single bit set
            ShowMultiBitFlagsOnly // Only displays flags with values that have multiple bits set
        }

        /// <summary>
        /// Compared against ToString("D") output, which is the decimal form for every underlying
        /// integer type, so a zero value is recognised the same way for byte through ulong enums.
        /// </summary>
        private const string ZeroString = "0";

        /// <summary>
        /// WndProc drops native add, insert and delete messages unless this is true. It also
        /// decides whether a reset clears the value, so the builders and DisplayValue raise it
        /// around their own Items edits.
        /// </summary>
        private bool _allowItemsInsertDelete;
        private bool _combineSameValues;
        /// <summary>
        /// True while DisplayValue changes check states, so that OnItemCheck does not mistake them
        /// for user clicks.
        /// </summary>
        private bool _displayingValue;

        /// <summary>
        /// Null until Value is first assigned, and set back to null when the list is cleared from
        /// outside.
        /// </summary>
        private Enum _enum;

        private Type _enumType;
        private bool _flags;
        private FlagsMode _flagsDisplayMode;
        /// <summary>
        /// Glyph width in pixels. OnDrawItem replaces it with the measured glyph size when visual
        /// styles are on; otherwise 13 is used.
        /// </summary>
        private int _idealCheckSize = 13;

        /// <summary>
        /// -1 means auto size, which gives Font.Height + 3 pixels per item.
        /// </summary>
        private int _itemHeight = -1;
        /// <summary>
        /// Number of items built from the enum's names. Any extra item counted by Items is the row
        /// for an unnamed value.
        /// </summary>
        private int _nameCount;

        private Color _selectedItemBackColor;
        private Color _selectedItemForColor;
        /// <summary>
        /// Takes the current value and the clicked flag as decimal strings plus the new checked
        /// state, and returns the new value as a decimal string. SetFlagsMethod chooses it per
        /// underlying type.
        /// </summary>
        private Func<string, string, bool, string> _setFlags;
        private bool _useRadioButtonsForNoFlagEnums;

        /// <summary>
        /// True only when the enum has a name whose value is zero. ItemChecked ignores a zero item
        /// otherwise.
        /// </summary>
        private bool _zeroIsValid;

        private System.ComponentModel.IContainer components = null;

        #region Constructor

        public EnumEditor() {
            InitializeComponent();
            FlagsDisplayMode = FlagsMode.ShowAllFlags;
            UseRadioButtonsForNoFlagEnums = true;
            FlagsDisplayMode = FlagsMode.ShowAllFlags;
            SelectedItemBackColor = SystemColors.Highlight;
            SelectedItemForColor = SystemColors.HighlightText;
            // _itemHeight is still -1 here, so this applies the font-based auto height.
            SetItemHeight();
        }

        #endregion

        #region Events

        /// <summary>
        /// Raised on every SetItemHeight call, even when the height did not change.
        /// </summary>
        public event EventHandler ItemHeightChanged;

        /// <summary>
        /// Raised after the list already shows the new value. It is also raised when an outside
        /// list reset clears Value to null.
        /// </summary>
        public event EventHandler ValueChanged;

        #endregion

        #region Public Properties

        [DefaultValue(false)]
        [Description("Specifies whether flags with the same numeric values should be combined in the list.")]
        public bool CombineSameValue {
            get { return _combineSameValues; }
            set {
                if (value == _combineSameValues) return;
                _combineSameValues = value;
                // BuildNameList enumerates _enumType, so rebuilding is skipped until a value has
                // set the type.
                if (_enumType != null) {
                    BuildNameList();
                    DisplayValue();
                }
            }
        }

        [Description("Specifies the flags display mode.")]
        [DefaultValue(typeof(FlagsMode), "ShowAllFlags")]
        public FlagsMode FlagsDisplayMode {
            get { return _flagsDisplayMode; }
            set {
                _flagsDisplayMode = value;
                // The mode is stored even before any value exists. Only a Flags enum's list
                // depends on it, so other enums skip the rebuild.
                if (_enum == null) return;
                if (!_flags) return;
                BuildNameList();
                DisplayValue();
            }
        }

        [DefaultValue(-1)]
        [Description("Specfies the ItemHeight. Use a value of -1 to auto size the ItemHeight appropriate for the Font size.")]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        [Browsable(true)]
        public override int ItemHeight {
            // In the designer the getter returns the stored -1, so the auto setting is what gets
            // shown and serialised. At run time auto gives the computed height; for example, a
            // 13-pixel font yields 16.
            get { return _itemHeight == -1 && !DesignMode ? Font.Height + 3 : _itemHeight; }
            set {
                if (value == _itemHeight) return;
                // Any negative input collapses to -1, so -5 also selects auto sizing.
                _itemHeight = value < 0 ? -1 : value;
                SetItemHeight();
            }
        }

        [Description("Specifies whether masked flags can be unchecked.")]
        [DefaultValue(false)]
        public bool NoUncheckMaskedValues { get; set; }

        [Description("Specifies the foreground color for the selected item.")]
        [DefaultValue(typeof(Color), "Highlight")]
        public Color SelectedItemBackColor {
            get { return _selectedItemBackColor; }
            set {
                if (value == _selectedItemBackColor) return;
                _selectedItemBackColor = value;
                Refresh();
            }
        }

        [Description("Specifies the background color for the selected item.")]
        [DefaultValue(typeof(Color), "HighlightText")]
        public Color SelectedItemForColor {
            get { return _selectedItemForColor; }
            set {
                if (value == _selectedItemForColor) return;
                _selectedItemForColor = value;
                Refresh();
            }
        }

        /// <summary>
        /// The getter always reports One and the setter discards input. The drawing code therefore
        /// always takes the selection-aware colour paths.
        /// </summary>
        public override SelectionMode SelectionMode {
            get { return SelectionMode.One; }
            set { }
        }

        [Description("Specifies whether RadioButtons should be used for non-flags Enums")]
        [DefaultValue(true)]
        public bool UseRadioButtonsForNoFlagEnums {
            get { return _useRadioButtonsForNoFlagEnums; }
            set {
                if (value == _useRadioButtonsForNoFlagEnums) return;
                _useRadioButtonsForNoFlagEnums = value;
                // Switching between radio and check glyphs only changes drawing, but the list is
                // still rebuilt and redisplayed once a value exists.
                if (_enum == null) return;
                BuildNameList();
                DisplayValue();
            }
        }

        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        [Description("The current value of the Enum.")]
        public Enum Value {
            get { return _enum; }
            set {
                // Null is rejected because every later step calls methods on the value.
                if (value == null) throw new ArgumentNullException("value");
                // A change of enum type needs the type-level setup. A value of the same type only
                // needs redisplay.
                if (value.GetType() != _enumType) {
                    _enumType = value.GetType();
                    object[] attributes = _enumType.GetCustomAttributes(typeof(FlagsAttribute), false);
                    // Only non-inherited attributes are inspected, so the Flags attribute must sit
                    // on the enum type itself.
                    _flags = attributes.Length != 0 && attributes[0] is FlagsAttribute;
                    _zeroIsValid = GetZeroIsValid();
                    // Must run before any click is handled, because ItemChecked calls _setFlags
                    // for Flags enums.
                    SetFlagsMethod();
                    BuildNameList();
                    // Assigned after BuildNameList, because the build's Items.Clear runs with
                    // insert and delete allowed and leaves the old state untouched. DisplayValue
                    // then needs both the new list and the new value.
                    _enum = value;
                    DisplayValue();
                    OnValueChanged();
                }
                else {
                    // Enum.Equals compares type and numeric value, so assigning an equal value
                    // causes no redraw and no event.
                    if (value.Equals(_enum)) return;
                    _enum = value;
                    DisplayValue();
                    OnValueChanged();
                }
            }
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Public entry that also refreshes the list. It does nothing while no value has been
        /// assigned.
        /// </summary>
        public void ResetToDefault() {
            ResetToDefault(false);
        }

        #endregion

        #region Protected Methods

        protected override void CreateHandle() {
            // Item height is pushed to the native list with LB_SETITEMHEIGHT, so it is applied
            // again once the window exists.
            base.CreateHandle();
            SelectionMode = SelectionMode.One;
            SetItemHeight();
        }

        protected override void OnDrawItem(DrawItemEventArgs e) {
            // Radio glyphs are used only for non-Flags enums, where OnItemCheck also forbids
            // unchecking. Together these make the list behave as a single choice.
            var drawRadioButtons = !_flags && UseRadioButtonsForNoFlagEnums;

            // Guards against a font reporting a negative height, which would break the height and
            // tab arithmetic below.
            if (Font.Height < 0) { Font = DefaultFont; }
            if (e.Index < 0) return;

            // An index past the end draws an empty string instead of throwing.
            object item = e.Index >= Items.Count ? string.Empty : Items[e.Index];

            var bounds = e.Bounds;
            const int textOffset = 1;

            var currentButtonState = ButtonState.Normal;

            if (!ThreeDCheckBoxes) {
                currentButtonState |= ButtonState.Flat;
            }

            if (e.Index < Items.Count) {
                switch (GetItemCheckState(e.Index)) {
                    case CheckState.Checked:
                        currentButtonState |= ButtonState.Checked;
                        break;

                    case CheckState.Indeterminate:
                        // An Indeterminate item is drawn as checked plus inactive, which the
                        // ButtonStateTo… mappings turn into a checked-disabled glyph.
                        currentButtonState |= ButtonState.Checked | ButtonState.Inactive;
                        break;
                }
            }

            #region Draw CheckMark

            /* Here we're drawing the checkmark/checkbox. It's the same code from the native CheckBox but with
             * added space to help separate the checkbox from the tab focus rectangle if used. 
             */

            if (Application.RenderWithVisualStyles) {
                if (drawRadioButtons) {
                    var visualStyleState = ButtonStateToRadioButtonState(currentButtonState, (e.State & DrawItemState.HotLight) == DrawItemState.HotLight);
                    var idealSize = RadioButtonRenderer.GetGlyphSize(e.Graphics, visualStyleState);
                    // The measured width replaces the fallback of 13 and is reused for every later
                    // item, including in the text rectangle.
                    _idealCheckSize = idealSize.Width;
                }
                else {
                    var visualStyleState = ButtonStateToCheckBoxState(currentButtonState, (e.State & DrawItemState.HotLight) == DrawItemState.HotLight);
                    var idealSize = CheckBoxRenderer.GetGlyphSize(e.Graphics, visualStyleState);
                    _idealCheckSize = idealSize.Width;
                }
            }

            // Centres the glyph vertically. With a 16-pixel item and a 13-pixel glyph, (16 - 13) /
            // 2 gives an offset of 1.
            int offset = Math.Max((e.Bounds.Height - _idealCheckSize) / 2, 0);

            if (offset + _idealCheckSize > bounds.Height) {
                // When the glyph is taller than the item, its bottom is aligned with the item's
                // bottom. A 10-pixel item with a 13-pixel glyph gets Max(-1, 0) = 0, then 0 + 13 >
                // 10 sets the offset to -3.
                offset = bounds.Height - _idealCheckSize;
            }

            var checkBoxRect = new Rectangle(bounds.X + textOffset, bounds.Y + offset, _idealCheckSize, _idealCheckSize);

            if (RightToLeft == RightToLeft.Yes) {
                // In right-to-left layout the glyph moves to the right edge and keeps the same
                // 1-pixel inset.
                checkBoxRect.X = bounds.X + bounds.Width - _idealCheckSize - textOffset;
            }

            if (!Application.RenderWithVisualStyles) {
                if (drawRadioButtons) { ControlPaint.DrawRadioButton(e.Graphics, checkBoxRect, currentButtonState); }
                else { ControlPaint.DrawCheckBox(e.Graphics, checkBoxRect, currentButtonState); }
            }
            else {
                var radioButtonState = ButtonStateToRadioButtonState(currentButtonState, (e.State & DrawItemState.HotLight) == DrawItemState.HotLight);
                var visualStyleState = ButtonStateToCheckBoxState(currentButtonState, (e.State & DrawItemState.HotLight) == DrawItemState.HotLight);

                if (drawRadioButtons) { RadioButtonRenderer.DrawRadioButton(e.Graphics, new Point(checkBoxRect.X, checkBoxRect.Y), radioButtonState); }
                else { CheckBoxRenderer.DrawCheckBox(e.Graphics, new Point(checkBoxRect.X, checkBoxRect.Y), visualStyleState); }
            }

            #endregion

            #region Draw text

            /* Here we're drawing the text and highlighting the currently selected item. Since this is
             * a CheckedListBox, the selected item doesn't necessarily mean this item is checked, it 
             * just means that it's the one that the user is focused on.
             * The text rect we create works like an invisible button that surrounds the text, encompassing
             * the rest of the item area that isn't the checkbox. 
             * 
             * Some of this code is the same as a native CheckBox, but with additional space added to 
             * separate the textRect from the tab focus rectangle if used.
             */

            var textRect = new Rectangle(bounds.X + _idealCheckSize + textOffset * 2,
                                         bounds.Y,
                                         bounds.Width - (_idealCheckSize + textOffset * 2),
                                         bounds.Height);
            if (RightToLeft == RightToLeft.Yes) {
                // The text rectangle keeps its width and starts at the left edge, leaving the
                // glyph's space on the right.
                textRect.X = bounds.X;
            }
            Color backColor = SelectionMode != SelectionMode.None ? e.BackColor : BackColor;
            Color foreColor = SelectionMode != SelectionMode.None ? e.ForeColor : ForeColor;

            if (!Enabled) {
                foreColor = SystemColors.GrayText;
            }

            var font = Font;
            string itemText = GetItemText(item);

            // The highlight follows focus or selection, not checking, so a checked item uses
            // normal colours unless it is also selected.
            if (SelectionMode != SelectionMode.None && (e.State & DrawItemState.Selected) == DrawItemState.Selected) {
                if (!Enabled) {
                    backColor = SystemColors.InactiveBorder;
                    foreColor = SystemColors.GrayText;
                }
                else {
                    backColor = SelectedItemBackColor;
                    foreColor = SelectedItemForColor;
                }
            }

            using (var selectBackgroundBrush = new SolidBrush(backColor)) {
                e.Graphics.FillRectangle(selectBackgroundBrush, textRect);
            }

            // The text is inset by 1 pixel on the left and shortened by 2 pixels in height inside
            // the highlighted area.
            var stringDrawRectangle = new Rectangle(textRect.X + 1, textRect.Y, textRect.Width - 1,
                                                           textRect.Height - textOffset * 2);
            if (!UseCompatibleTextRendering) {
                var textFormat = TextFormatFlags.Default;

                textFormat |= TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter;
                if (UseTabStops || UseCustomTabOffsets) {
                    textFormat |= TextFormatFlags.ExpandTabs;
                }
                if (RightToLeft == RightToLeft.Yes) {
                    textFormat |= TextFormatFlags.RightToLeft;
                    textFormat |= TextFormatFlags.Right;
                }

                TextRenderer.DrawText(e.Graphics, itemText, font, stringDrawRectangle, foreColor, textFormat);
            }
            else {
                using (var stringFormat = new StringFormat()) {
                    if (UseTabStops) {
                        // Default tab stops are 3.6 font heights apart. The first stop is
                        // shortened by the glyph width plus 2, so tabs land where they would
                        // without the glyph. With a 13-pixel font and glyph, that is 46.8 - 15 =
                        // 31.8.
                        float const_size = 3.6f * Font.Height;
                        var tabs = new float[15];
                        float current_size = -(_idealCheckSize + textOffset * 2);
                        for (int i = 1; i < tabs.Length; i++) { tabs[i] = const_size; }
                        // If the glyph is at least as wide as one tab interval, the first stop
                        // keeps the full interval rather than becoming zero or negative.
                        if (Math.Abs(current_size) >= const_size) { tabs[0] = const_size; }
                        else { tabs[0] = const_size + current_size; }

                        stringFormat.SetTabStops(0, tabs);
                    }
                    else if (UseCustomTabOffsets) {
                        var tabArray = new float[CustomTabOffsets.Count];
                        CustomTabOffsets.CopyTo(tabArray, 0);

                        stringFormat.SetTabStops(0, tabArray);
                    }

                    if (RightToLeft == RightToLeft.Yes) { stringFormat.FormatFlags |= StringFormatFlags.DirectionRightToLeft; }

                    stringFormat.FormatFlags |= StringFormatFlags.NoWrap;
                    stringFormat.Trimming = StringTrimming.None;

                    using (var foreBrush = new SolidBrush(foreColor)) {
                        e.Graphics.DrawString(itemText, font, foreBrush, stringDrawRectangle, stringFormat);
                    }
                }
            }

            #endregion

            #region Draw Focus Rectangle

            /* This just handles drawing a tab focus rectangle when using the keyboard to check off items in the list.
             * Using the actual textRect instead of bounds.Bounds inflated by -2 helps keep the focus rectangle
             * from being too close to the text or the checkbox.
             * This code is the same as a CheckBox.
             */

            if ((e.State & DrawItemState.Focus) == DrawItemState.Focus
                && !((e.State & DrawItemState.NoFocusRect) == DrawItemState.NoFocusRect)) {
                // The focus rectangle surrounds only the text rectangle, using the same colours
                // chosen for the text.
                ControlPaint.DrawFocusRectangle(e.Graphics, textRect, foreColor, backColor);
            }

            #endregion
        }

        protected override void OnFontChanged(EventArgs e) {
            // An explicit item height is kept when the font changes. Only auto mode follows the
            // font.
            if (_itemHeight == -1) SetItemHeightToFont();
            base.OnFontChanged(e);
        }

        protected override void OnItemCheck(ItemCheckEventArgs ice) {
            // Before the handle exists BeginInvoke cannot be used. While DisplayValue runs, check
            // changes are its own. In both cases the base handler and the ItemCheck event are
            // skipped.
            if (!IsHandleCreated || _displayingValue) return;
            int index = ice.Index;

            // A non-Flags enum always has exactly one chosen value, so an attempt to uncheck is
            // reverted to the current state.
            if (!_flags && ice.NewValue == CheckState.Unchecked) { ice.NewValue = ice.CurrentValue; }
            else {
                var item = (EnumItem)Items[ice.Index];
                // A zero-valued flag cannot be unchecked, since unchecking zero has no bits to
                // remove.
                if (ice.NewValue == CheckState.Unchecked && item.FlagValue.ToString("D") == ZeroString) { ice.NewValue = ice.CurrentValue; }
                else {
                    // Changes that pass are applied after this event returns. CheckedListBox
                    // updates the check state only once ItemCheck completes, and ItemChecked reads
                    // that new state through GetItemChecked.
                    if (ice.CurrentValue == CheckState.Indeterminate && NoUncheckMaskedValues) { ice.NewValue = ice.CurrentValue; }
                    else { BeginInvoke(new MethodInvoker(() => ItemChecked(index))); }
                }
            }

            base.OnItemCheck(ice);
        }

        protected void OnItemHeightChanged() {
            ItemHeightChanged?.Invoke(this, EventArgs.Empty);
        }

        protected virtual void OnValueChanged() {
            ValueChanged?.Invoke(this, EventArgs.Empty);
        }

        protected override void WndProc(ref Message m) {

            switch (m.Msg) {
                // Native item insertions and deletions are swallowed unless this control is
                // building or editing its own list.
                case NativeMethods.LB_ADDSTRING:
                case NativeMethods.LB_INSERTSTRING:
                case NativeMethods.LB_DELETESTRING:
                    if (!_allowItemsInsertDelete) return;
                    break;

                // A reset that this control did not start (an Items.Clear from outside) forgets
                // the enum type and value and reports the change.
                case NativeMethods.LB_RESETCONTENT:
                    if (!_allowItemsInsertDelete) {
                        _enumType = null;
                        _enum = null;
                        OnValueChanged();
                    }
                    break;
            }
            base.WndProc(ref m);
        }

        #endregion

        #region Private Static Methods

        /// <summary>
        /// Thin wrappers around the list box messages of the Windows user32 API. The first four
        /// constants are the messages WndProc filters.
        /// </summary>
        private static class NativeMethods {
            public const int LB_ADDSTRING = 0x180,
                LB_INSERTSTRING = 0x181,
                LB_DELETESTRING = 0x182,
                LB_RESETCONTENT = 0x184;

            private const int LB_GETITEMHEIGHT = 0x1A1,
                LB_GETTEXT = 0x189,
                LB_GETTEXTLEN = 0x18A,
                LB_SETITEMHEIGHT = 0x1A0;

            [DllImport("user32.dll", CharSet = CharSet.Auto)]
            public static extern IntPtr SendMessage(HandleRef hWnd, int msg, int wParam, StringBuilder lParam);
            [DllImport("user32.dll", CharSet = CharSet.Auto)]
            private static extern IntPtr SendMessage(IntPtr hwnd, uint msg, IntPtr wParam, IntPtr lParam);

            public static int GetItemHeight(CheckedListBox clb) {
                return SendMessage(clb.Handle, LB_GETITEMHEIGHT, (IntPtr)0, (IntPtr)0).ToInt32();
            }

            public static void SetItemHeight(CheckedListBox clb, int height) {
                // Uses the list's Handle, then refreshes so existing items redraw at the new
                // height.
                SendMessage(clb.Handle, LB_SETITEMHEIGHT, (IntPtr)0, (IntPtr)height);
                clb.Refresh();
            }
        }

        private static bool IsValidValue(Enum value) {
            // Enum.ToString returns digits for a value that no name or name combination covers,
            // for example "8", or "-3" for a negative one. A leading digit or minus sign therefore
            // marks the value as unnamed.
            char firstChar = value.ToString()[0];

            return !char.IsNumber(firstChar) && firstChar != '-';
        }

        #endregion

        #region Private Static Methods

        /// <summary>
        /// Pushed wins over inactive, and only a state with neither uses the hot flag. The radio
        /// mapping below follows the same rules.
        /// </summary>
        private static CheckBoxState ButtonStateToCheckBoxState(ButtonState state, bool isHot) {

            if ((state & ButtonState.Checked) == ButtonState.Checked) {
                if ((state & ButtonState.Pushed) == ButtonState.Pushed) { return CheckBoxState.CheckedPressed; }
                else if ((state & ButtonState.Inactive) == ButtonState.Inactive) { return CheckBoxState.CheckedDisabled; }

                return isHot ? CheckBoxState.CheckedHot : CheckBoxState.CheckedNormal;
            }

            if ((state & ButtonState.Pushed) == ButtonState.Pushed) { return CheckBoxState.UncheckedPressed; }
            else if ((state & ButtonState.Inactive) == ButtonState.Inactive) { return CheckBoxState.UncheckedDisabled; }

            return isHot ? CheckBoxState.UncheckedHot : CheckBoxState.UncheckedNormal;
        }

        private static RadioButtonState ButtonStateToRadioButtonState(ButtonState state, bool isHot) {

            if ((state & ButtonState.Checked) == ButtonState.Checked) {
                if ((state & ButtonState.Pushed) == ButtonState.Pushed) { return RadioButtonState.CheckedPressed; }
                else if ((state & ButtonState.Inactive) == ButtonState.Inactive) { return RadioButtonState.CheckedDisabled; }

                return isHot ? RadioButtonState.CheckedHot : RadioButtonState.CheckedNormal;
            }

            if ((state & ButtonState.Pushed) == ButtonState.Pushed) { return RadioButtonState.UncheckedPressed; }
            else if ((state & ButtonState.Inactive) == ButtonState.Inactive) { return RadioButtonState.UncheckedDisabled; }

            return isHot ? RadioButtonState.UncheckedHot : RadioButtonState.UncheckedNormal;
        }

        #endregion

        #region Private Methods

        private void BuildNameList() {
            // Both builders apply the same FlagsDisplayMode filter. They differ only in whether
            // names that share a value are merged into one row.
            if (CombineSameValue) { BuildNameListCombineValues(); }
            else { BuildNameListStandard(); }
        }

        private void BuildNameListCombineValues() {
            try {
                BeginUpdate();
                _allowItemsInsertDelete = true;

                Items.Clear();
                var dictionary = new Dictionary<Enum, EnumItem>();

                foreach (string name in Enum.GetNames(_enumType)) {
                    var value = (Enum)Enum.Parse(_enumType, name);
                    if (_flags) {
                        switch (FlagsDisplayMode) {
                            case FlagsMode.ShowAllFlags:
                                break;

                            case FlagsMode.ShowSingleBitFlagsOnly:
                                if (HasMultipleBits(value)) { continue; }
                                break;

                            case FlagsMode.ShowMultiBitFlagsOnly:
                                if (!HasMultipleBits(value)) { continue; }
                                break;

                            default:
                                throw new ArgumentOutOfRangeException();
                        }
                    }

                    // Values are dictionary keys, so an enum with A = 1 and B = 1 produces one row
                    // displayed as "A / B". Its FlagName stays "A", which DisplayValue uses for
                    // matching.
                    if (dictionary.ContainsKey(value)) {
                        var item = dictionary[value];
                        item.DisplayName = item.DisplayName + " / " + name;
                    }
                    else { dictionary.Add(value, new EnumItem(name, value)); }
                }
                // Rows are added only after every name has been seen, so each row holds its
                // complete combined display name.
                foreach (var item in dictionary.Values) { Items.Add(item); }
                // Recorded before any unnamed-value row can be inserted, so DisplayingInvalidItem
                // can compare against it.
                _nameCount = Items.Count;
            }
            finally {
                EndUpdate();
                _allowItemsInsertDelete = false;
            }
        }

        private void BuildNameListStandard() {
            try {
                BeginUpdate();
                _allowItemsInsertDelete = true;

                Items.Clear();

                foreach (string name in Enum.GetNames(_enumType)) {
                    var value = (Enum)Enum.Parse(_enumType, name);
                    if (_flags) {
                        switch (FlagsDisplayMode) {
                            case FlagsMode.ShowAllFlags:
                                break;

                            case FlagsMode.ShowSingleBitFlagsOnly:
                                if (HasMultipleBits(value)) { continue; }
                                break;

                            case FlagsMode.ShowMultiBitFlagsOnly:
                                if (!HasMultipleBits(value)) { continue; }
                                break;

                            default:
                                throw new ArgumentOutOfRangeException();
                        }
                    }

                    Items.Add(new EnumItem(name, value));
                }
                _nameCount = Items.Count;
            }
            finally {
                EndUpdate();
                _allowItemsInsertDelete = false;
            }
        }

        private bool DisplayingInvalidItem() {
            // Only DisplayValue adds a row beyond the named ones, always at index 0.
            return Items.Count > _nameCount;
        }

        // Displays the value of the enum -- i.e., what the user sees
        private void DisplayValue() {
            try {
                BeginUpdate();
                _allowItemsInsertDelete = true;
                _displayingValue = true;

                // Starting from an all-unchecked list means states left over from the previous
                // value cannot remain.
                foreach (int index in CheckedIndices.Cast<int>().ToArray()) { SetItemChecked(index, false); }

                // An unnamed value gets its own checked row at index 0, labelled with its number.
                // An existing such row is replaced in place, and a named value removes it.
                if (!IsValidValue(_enum)) {
                    if (DisplayingInvalidItem()) { Items[0] = new EnumItem(_enum.ToString(), _enum); }
                    else {
                        Items.Insert(0, new EnumItem(_enum.ToString(), _enum));
                        SetItemChecked(0, true);
                    }
                }
                else {
                    if (DisplayingInvalidItem()) { Items.RemoveAt(0); }
                }

                // A non-Flags enum returns as soon as its matching row is checked. The finally
                // block still ends the update and clears both flags.
                if (!_flags) { // For a non-flags enum, just select the matching item in the list.
                    for (int i = 0; i < Items.Count; i++) {
                        var item = (EnumItem)Items[i];
                        if (!_enum.Equals(item.FlagValue)) { continue; }
                        SetItemCheckState(i, CheckState.Checked);
                        return;
                    }
                }

                // Enum.ToString joins the names of a Flags value with ", ". For example, Read |
                // Write gives "Read, Write", and the set becomes {Read, Write}. With Read = 1,
                // Write = 2 and ReadWrite = 3, the value 3 prints as "ReadWrite", so ReadWrite is
                // checked while Read and Write show as Indeterminate.
                var names = new HashSet<string>(_enum.ToString().Split(',').Select(name => name.Trim()));
                for (int i = 0; i < Items.Count; i++) {
                    var item = (EnumItem)Items[i];

                    if (names.Contains(item.FlagName)) { SetItemChecked(i, true); }
                    else {
                        // display any item whose bits are all set in the value as an indeterminate state
                        if (_enum.HasFlag(item.FlagValue)) {
                            // HasFlag with a zero value is always true, so zero rows are excluded
                            // here to avoid marking them Indeterminate for every value.
                            if (item.FlagValue.ToString("D") != ZeroString) { SetItemCheckState(i, CheckState.Indeterminate); }
                        }
                    }
                }
            }
            finally {
                EndUpdate();
                _displayingValue = false;
                _allowItemsInsertDelete = false;
            }
        }

        private Enum GetEnumDefaultValue() {
            // The default of any enum type is its zero value. It is null only when no type has
            // been set.
            return _enumType == null ? null : (Enum)Activator.CreateInstance(_enumType);
        }

        private bool GetZeroIsValid() {
            // True only if some name of the enum has the value zero.
            return Enum.IsDefined(_enumType, GetEnumDefaultValue());
        }

        private bool HasMultipleBits(Enum flag) {
            // Gets the boxed underlying integer of the enum instance through Enum's non-public
            // GetValue method, found by reflection.
            MethodInfo getValue = _enumType.GetMethod("GetValue", BindingFlags.NonPublic | BindingFlags.Instance);
            object value = getValue.Invoke(flag, null);
            // Zero has no bits set and is treated as single-bit.
            if (value.ToString() == ZeroString) return false;

            string valueBinary;
            switch (_enumType.GetEnumUnderlyingType().Name.ToLower()) {
                case "byte":
                case "sbyte":
                    var sb = (sbyte)Convert.ToInt64(value);
                    // Byte values are cast to sbyte first. A negative sbyte widened to short
                    // prints as 16 binary digits, and Substring(8) keeps the low 8. For example,
                    // -1 gives "1111111111111111" and then "11111111", which has 8 ones.
                    valueBinary = sb < 0 ? Convert.ToString((short)sb, 2).Substring(8) : Convert.ToString((short)sb, 2);
                    break;

                case "int16":
                case "uint16":
                    // Values are cast to the signed type of the same width, so a large unsigned
                    // value prints as its two's-complement bits. The ushort 65535 becomes the
                    // short -1 and prints 16 ones.
                    var s = (short)Convert.ToInt64(value);
                    valueBinary = Convert.ToString(s, 2);
                    break;

                case "uint32":
                case "int32":
                    var i = (int)Convert.ToInt64(value);
                    valueBinary = Convert.ToString(i, 2);
                    break;

                case "int64":
                case "uint64":
                    // A ulong is unboxed directly rather than passed through Convert.ToInt64,
                    // which would overflow above long.MaxValue. The cast to long keeps all 64
                    // bits.
                    var l = value is ulong ? (long)(ulong)value : (long)value;
                    valueBinary = Convert.ToString(l, 2);
                    break;

                default:
                    throw new NotSupportedException();
            }
            // Counts set bits in the binary string. For example, 6 is "110", which has two ones
            // and so counts as multi-bit.
            return valueBinary.Count(c => c == '1') > 1;
        }

        private void InitializeComponent() {
            this.components = new System.ComponentModel.Container();
        }

        /// <summary>
        /// Runs after the click through BeginInvoke, so GetItemChecked(index) already returns the
        /// new state.
        /// </summary>
        private void ItemChecked(int index) {
            var item = (EnumItem)Items[index];

            Enum newValue;

            string currentValueDecimal = _enum.ToString("D");
            string flagValueDecimal = item.FlagValue.ToString("D");

            // Clicking a zero-valued row clears the whole value to zero, but only if zero is a
            // named value.
            if (flagValueDecimal == ZeroString) {
                if (!_zeroIsValid) return;
                newValue = GetEnumDefaultValue(); // turns the entire enum to 0x0
            }
            else {
                // Flags
                if (_flags) {
                    if (IsValidValue(_enum)) {
                        // The value round-trips through decimal strings so that one parser per
                        // underlying type does the bit arithmetic. Checking ORs the flag in;
                        // unchecking XORs it, which removes it when all of its bits are set. For
                        // example, current 5 with flag 4 unchecked gives 1.
                        newValue = (Enum)Enum.Parse(_enumType, _setFlags(currentValueDecimal, flagValueDecimal, GetItemChecked(index)));
                    }
                    else { newValue = GetItemChecked(index) ? item.FlagValue : GetEnumDefaultValue(); }
                }

                // Non flag enum. Simply sets the value of Enum without casting.
                else { newValue = item.FlagValue; }
            }

            // Nothing is redrawn or raised when the click yields the same value.
            if (_enum.Equals(newValue)) return;

            _enum = newValue;
            DisplayValue();
            OnValueChanged();
        }

        // Resets the Value to the enum's default; ResetToDefault(true) skips refreshing the list.
        private void ResetToDefault(bool suppressDisplayValue) {
            // Without an assigned value there is no enum type to take a default from.
            if (_enum == null) return;
            Enum defaultValue = GetEnumDefaultValue();
            // The comparison is made before overwriting, so ValueChanged is raised only when the
            // value actually changes. The display can still be refreshed when it does not.
            bool changed = !_enum.Equals(defaultValue);
            _enum = defaultValue;
            if (!suppressDisplayValue) { DisplayValue(); }
            if (changed) { OnValueChanged(); }
        }

        /// <summary>
        /// Picks the parsing and bit function from the underlying type's name. The names "byte"
        /// through "uint64" cover every integer type an enum can use, and anything else throws.
        /// </summary>
        private void SetFlagsMethod() {
            switch (_enumType.GetEnumUnderlyingType().Name.ToLower()) {
                case "byte":
                    // Each branch parses both decimal strings as its own type. For a byte enum,
                    // "5" and "2" with set true give 5 | 2 = 7, returned as "7".
                    _setFlags = (current, flags, set) => (set ? byte.Parse(current) | byte.Parse(flags) : byte.Parse(current) ^ byte.Parse(flags)).ToString();
                    break;

                case "sbyte":
                    _setFlags = (current, flags, set) => (set ? sbyte.Parse(current) | sbyte.Parse(flags) : sbyte.Parse(current) ^ sbyte.Parse(flags)).ToString();
                    break;

                case "int16":
                    _setFlags = (current, flags, set) => (set ? short.Parse(current) | short.Parse(flags) : short.Parse(current) ^ short.Parse(flags)).ToString();
                    break;

                case "uint16":
                    _setFlags = (current, flags, set) => (set ? ushort.Parse(current) | ushort.Parse(flags) : ushort.Parse(current) ^ ushort.Parse(flags)).ToString();
                    break;

                case "uint32":
                    _setFlags = (current, flags, set) => (set ? uint.Parse(current) | uint.Parse(flags) : uint.Parse(current) ^ uint.Parse(flags)).ToString();
                    break;

                case "int32":
                    _setFlags = (current, flags, set) => (set ? int.Parse(current) | int.Parse(flags) : int.Parse(current) ^ int.Parse(flags)).ToString();
                    break;

                case "int64":
                    _setFlags = (current, flags, set) => (set ? long.Parse(current) | long.Parse(flags) : long.Parse(current) ^ long.Parse(flags)).ToString();
                    break;

                case "uint64":
                    _setFlags = (current, flags, set) => (set ? ulong.Parse(current) | ulong.Parse(flags) : ulong.Parse(current) ^ ulong.Parse(flags)).ToString();
                    break;

                default:
                    throw new NotSupportedException();
            }
        }

        private void SetItemHeight() {
            // Raises ItemHeightChanged in both branches, after the native height has been set.
            if (_itemHeight == -1) { SetItemHeightToFont(); }
            else { NativeMethods.SetItemHeight(this, _itemHeight); }
            OnItemHeightChanged();
        }

        private void SetItemHeightToFont() {
            // Adds 3 pixels to the font height. This matches the value the ItemHeight getter
            // reports in auto mode.
            NativeMethods.SetItemHeight(this, Font.Height + 3);
        }

        #endregion

        #region Nested type: EnumItem

        /// <summary>
        ///     EnumItem is used to contain the value and the name for a value of type Enum to be
        ///     displayed in the list.
        /// </summary>
        private class EnumItem {
            /// <summary>
            /// DisplayName starts equal to FlagName. BuildNameListCombineValues later appends more
            /// names to DisplayName only.
            /// </summary>
            public EnumItem(string flagName, Enum flagValue) {
                DisplayName = FlagName = flagName;
                FlagValue = flagValue;
            }

            public string DisplayName { get; set; }
            /// <summary>
            /// Kept fixed so that DisplayValue can match rows against the names printed by
            /// Enum.ToString even after DisplayName has been extended.
            /// </summary>
            public string FlagName { get; }
            public Enum FlagValue { get; }

            public override string ToString() {
                // GetItemText uses this during drawing, so the list shows DisplayName.
                return DisplayName;
            }
        }

        #endregion

        protected override void Dispose(bool disposing) {
            // Only the container created in InitializeComponent is disposed here. The base class
            // handles the list box itself.
            if (disposing && (components != null)) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
