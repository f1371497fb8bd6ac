/*
 * Serializable binding of a named action, grouped by KeySection, to a keyboard key, a mouse button
 * or the mouse wheel, with an optional gamepad button. Each constructor sets up one kind of input
 * and sets flags that record which inputs are present.
 */
using System;
using Microsoft.Xna.Framework.Input;

namespace Medusa
{
    [Serializable()]
    public class Keybind
    {
        public string Name;

        public Keys Key;

        public MouseButtons MButton;

        public bool isWheelup;
        public bool isWheeldown;

        public bool hasMouseButton;

        public KeySection KeySection;

        public bool OnlyButton;

        public bool HasButton;
        public Buttons Button;


        /// <summary>
        /// Leaves every field at its default, so all flags are false.
        /// </summary>
        public Keybind()
        {

        }

        public Keybind(string Name, KeySection KeySection, Buttons Button, Keys Key)
        {
            this.Name = Name;

            this.Key = Key;

            this.KeySection = KeySection;

            // A Buttons value of 0 means no gamepad button, and HasButton records whether one was
            // given.
            if (Button != 0)
            {
                this.Button = Button;
                HasButton = true;
            }
            else
            {
                HasButton = false;
            }

            // Keys.None marks the binding as button-only; OnlyButton is set even when no gamepad
            // button was given.
            if (this.Key == Keys.None)
            {
                OnlyButton = true;
            }

        }

        public Keybind(string Name, KeySection KeySection, Buttons Button, MouseButtons MButton)
        {
            this.Name = Name;

            this.KeySection = KeySection;

            this.MButton = MButton;

            // Mouse-button bindings always set hasMouseButton, while Key stays Keys.None and
            // OnlyButton stays false.
            this.hasMouseButton = true;

            if (Button != 0)
            {
                this.Button = Button;
                HasButton = true;
            }
            else
            {
                HasButton = false;
            }

        }

        public Keybind(string Name, KeySection KeySection, Buttons Button, bool isWheelup, bool isWheeldown)
        {
            this.Name = Name;

            this.KeySection = KeySection;

            // Wheel bindings set neither Key nor hasMouseButton, and both wheel flags are stored
            // exactly as passed, so both may be true.
            this.isWheeldown = isWheeldown;
            this.isWheelup = isWheelup;
            if (Button != 0)
            {
                this.Button = Button;
                HasButton = true;
            }
            else
            {
                HasButton = false;
            }

        }
    }
}
