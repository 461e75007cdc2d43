/*
 * Describes a dialog button as a caption plus an optional value, with value equality in the style
 * of a record. Equals, the == and != operators and GetHashCode all compare the same members
 * (Caption and Value), so equal options hash alike. Four preset options cover the common buttons,
 * and Clone makes a copy that compares equal to its source.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace LorraLia.UI.MainWindow.ViewModels
{
    internal sealed class MessageBoxOption : IEquatable<MessageBoxOption>
    {
        /// <summary>
        /// Presets carry only a caption, with a null Value, so new MessageBoxOption { Caption =
        /// "Yes" } compares equal to Yes.
        /// </summary>
        public static MessageBoxOption Ok = new MessageBoxOption {Caption = "OK"};
        public static MessageBoxOption Cancel = new MessageBoxOption {Caption = "Cancel"};
        public static MessageBoxOption Yes = new MessageBoxOption {Caption = "Yes"};
        public static MessageBoxOption No = new MessageBoxOption {Caption = "No"};

        public MessageBoxOption()
        {
        }

        /// <summary>
        /// The class is sealed, so this is the same type for every instance; it still enters both
        /// Equals and the hash.
        /// </summary>
        private Type EqualityContract => typeof(MessageBoxOption);
        
        public string Caption { get; set; }

        public object Value { get; set; }

        /// <summary>
        /// With Caption "Yes" and a null Value, the steps below produce "Result { Caption = Yes,
        /// Value = ,  }".
        /// </summary>
        public override string ToString()
        {
            var sb = new StringBuilder();
            sb.Append("Result");
            sb.Append(" { ");
            if (TryFormat(sb))
            {
                sb.Append(", ");
            }
            sb.Append(" }");
            return sb.ToString();
        }

        private bool TryFormat(StringBuilder sb)
        {
            sb.Append($"Caption = {Caption}");
            sb.Append($", Value = {Value}");
            return true;
        }

        public static bool operator !=(MessageBoxOption r1, MessageBoxOption r2)
        {
            return !(r1 == r2);
        }

        /// <summary>
        /// Two nulls match by reference; a null left side against a non-null right side falls
        /// through the null-conditional call to false.
        /// </summary>
        public static bool operator ==(MessageBoxOption r1, MessageBoxOption r2)
        {
            if (ReferenceEquals(r1, r2))
            {
                return true;
            }

            return r1?.Equals(r2) ?? false;
        }

        public override int GetHashCode()
        {
            var hashCode = EqualityComparer<Type>.Default.GetHashCode(EqualityContract);
            // Combines the member hashes by multiplying and adding with a fixed constant; a null
            // Caption or Value contributes 0.
            hashCode = hashCode * -1521134295 + EqualityComparer<string>.Default.GetHashCode(Caption);
            hashCode = hashCode * -1521134295 + EqualityComparer<object>.Default.GetHashCode(Value);
            return hashCode;
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as MessageBoxOption);
        }

        public bool Equals(MessageBoxOption other)
        {
            // The overloaded != is used here; for a non-null other it calls Equals(null) once,
            // which returns false, so the check does not recurse.
            return other != null &&
                   EqualityContract == other.EqualityContract &&
                   EqualityComparer<string>.Default.Equals(Caption, other.Caption) &&
                   EqualityComparer<object>.Default.Equals(Value, other.Value);
        }

        /// <summary>
        /// Shallow copy: the clone shares the same Value reference, and Caption is copied as it
        /// stands.
        /// </summary>
        public MessageBoxOption Clone()
        {
            return new MessageBoxOption(this);
        }

        private MessageBoxOption(MessageBoxOption original)
        {
            Caption = original.Caption;
            Value = original.Value;
        }
    }
}
