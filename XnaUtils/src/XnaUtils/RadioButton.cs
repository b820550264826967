/*
 * A check box that belongs to a numbered group of its dialog: checking it by a click, the space
 * bar or its hot key unchecks the others of the group, and a click never unchecks it.
 */
namespace XnaUtils
{
    public class RadioButton : CheckBox
    {
        uint m_buttonGroup;

        public RadioButton(Dialog parent)
            : base(parent)
        {
            controlType = ControlType.RadioButton;
        }

        public uint ButtonGroup
        {
            get { return m_buttonGroup; }
            set { m_buttonGroup = value; }
        }

        /// <summary>
        /// Sets the button from code; with p_clearGroup a check first unchecks the group.
        /// </summary>
        public void SetChecked(bool p_checked, bool p_clearGroup)
        {
            SetCheckedInternal(p_checked, p_clearGroup, false);
        }

        protected override void OnClicked()
        {
            SetCheckedInternal(true, true, true);
        }

        void SetCheckedInternal(bool p_checked, bool p_clearGroup, bool p_fromInput)
        {
            if (p_checked && p_clearGroup)
                parentDialog.ClearRadioButtonGroup(m_buttonGroup);
            isBoxChecked = p_checked;
            RaiseChangedEvent(this, p_fromInput);
        }
    }
}
