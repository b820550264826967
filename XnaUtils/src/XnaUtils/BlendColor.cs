/*
 * The colours one part of an element (its texture or its font) takes in each ControlState, and
 * the colour it shows now. Blend moves Current toward the colour of a state: with a rate of 0 at
 * once, otherwise the remaining difference shrinks to rate^(30 * elapsed seconds) of itself, so
 * at 0.7 a frame of a 30th of a second leaves 70% of the way still to go.
 */
using System;
using Microsoft.Xna.Framework;

namespace XnaUtils
{
    public class BlendColor
    {
        public Color[] States = new Color[(int)ControlState.LastState];
        public Color Current;

        /// <summary>
        /// Every state takes p_defaultColor except Disabled, which is a translucent grey, and
        /// Hidden, which is transparent.
        /// </summary>
        public void Initialize(Color p_defaultColor)
        {
            Initialize(p_defaultColor, new Color(128, 128, 128, 200), Color.Transparent);
        }

        public void Initialize(Color p_defaultColor, Color p_disabledColor, Color p_hiddenColor)
        {
            for (int i = 0; i < States.Length; i++)
                States[i] = p_defaultColor;
            States[(int)ControlState.Disabled] = p_disabledColor;
            States[(int)ControlState.Hidden] = p_hiddenColor;
            Current = p_hiddenColor;
        }

        public void Blend(ControlState p_state, float p_elapsedTime)
        {
            Blend(p_state, p_elapsedTime, 0.7f);
        }

        public void Blend(ControlState p_state, float p_elapsedTime, float p_rate)
        {
            float amount = 1.0f - (float)Math.Pow(p_rate, 30 * p_elapsedTime);
            Current = Color.Lerp(Current, States[(int)p_state], amount);
        }

        public BlendColor Clone()
        {
            BlendColor copy = new BlendColor();
            copy.States = (Color[])States.Clone();
            copy.Current = Current;
            return copy;
        }
    }
}
