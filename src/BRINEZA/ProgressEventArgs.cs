/*
 * Carries one progress report to event handlers: an identifying number, a text, a current value
 * and its maximum. Only IDnum can be changed after construction. The other three are set once by
 * the constructor and exposed read-only. ToString returns the text.
 */
using System;

namespace BRINEZA
{
    public class ProgressEventArgs : EventArgs
    {
        public int IDnum { get; set; }

        /// <summary>
        /// The only constructor overwrites this default of 100 and the other field defaults, so
        /// they never survive construction.
        /// </summary>
        private int _maxValue = 100;
        public int MaxValue
        {
            get
            {
                return _maxValue;
            }
        }

        private int _value = 0;
        public int Value
        {
            get
            {
                return _value;
            }
        }

        private string _text = string.Empty;
        public string Text
        {
            get
            {
                return _text;
            }
        }

        /// <summary>
        /// EventArgs for the processing progress event
        /// </summary>
        /// <param name="IDnum">ID number</param>
        /// <param name="text">Progress item text</param>
        /// <param name="value">Progress value</param>
        /// <param name="maxValue">maximum progress value</param>
        public ProgressEventArgs(int IDnum, string text, int value, int maxValue)
        {
            this.IDnum = IDnum;
            this._text = text;
            this._value = value;
            // The value is not checked against the maximum: value 150 with maxValue 100 is stored
            // as given.
            this._maxValue = maxValue;
        }

        public override string ToString()
        {
            return this._text;
        }
    }
}
