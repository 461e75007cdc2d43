/*
 * Describes a message box button as a caption with an optional value, with value equality written
 * out in the style of a C# record. Two commands are equal when both their Caption and their Value
 * are equal. The four static instances carry the captions Ok, Cancel, Yes and No, each with a null
 * Value.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace LorraLia.UI.MainWindow.ViewModels
{
    internal sealed class MessageBoxCommand : IEquatable<MessageBoxCommand>
    {
        public MessageBoxCommand()
        {
        }

        private Type EqualityContract => typeof(MessageBoxCommand);

        public string Caption { get; set; }

        public object Value { get; set; }

        public override string ToString()
        {
            var builder = new StringBuilder();
            builder.Append(nameof(MessageBoxCommand));
            builder.Append(" { ");
            // Produces text such as MessageBoxCommand { Caption = Yes, Value =  } for the static
            // Yes, because a null Value formats as empty.
            if (PrintMembers(builder))
            {
                builder.Append(" ");
            }
            builder.Append("}");
            return builder.ToString();
        }

        private bool PrintMembers(StringBuilder builder)
        {
            builder.Append($"{nameof(Caption)} = {Caption}");
            builder.Append($", {nameof(Value)} = {Value}");
            return true;
        }

        public static bool operator !=(MessageBoxCommand r1, MessageBoxCommand r2) => !(r1 == r2);

        public static bool operator ==(MessageBoxCommand r1, MessageBoxCommand r2)
        {
            // This covers two nulls and the same instance. A null left operand with a non-null
            // right one gives false without calling Equals.
            if (ReferenceEquals(r1, r2))
            {
                return true;
            }
            return (object) r1 != null && r1.Equals(r2);
        }

        /// <summary>
        /// Mixes the type, Caption and Value hashes, so commands that Equals finds equal hash
        /// alike. A null Caption or Value hashes without throwing.
        /// </summary>
        public override int GetHashCode() => 
            (EqualityComparer<Type>.Default.GetHashCode(EqualityContract) * -1521134295 + 
            EqualityComparer<string>.Default.GetHashCode(Caption)) * -1521134295 + 
            EqualityComparer<object>.Default.GetHashCode(Value);

        public override bool Equals(object obj) => Equals(obj as MessageBoxCommand);

        /// <summary>
        /// For example, Ok equals a new command with Caption Ok and no Value, since both values are
        /// null.
        /// </summary>
        public bool Equals(MessageBoxCommand other) => 
            (object) other != null && EqualityContract == other.EqualityContract && 
            EqualityComparer<string>.Default.Equals(Caption, other.Caption) && 
            EqualityComparer<object>.Default.Equals(Value, other.Value);

        // Copy constructor.
        private MessageBoxCommand(MessageBoxCommand original)
        {
            // Value is copied by reference, so a clone shares the same value object.
            Caption = original.Caption;
            Value = original.Value;
        }

        // Copy method.
        public MessageBoxCommand Clone() => new MessageBoxCommand(this);

        public static MessageBoxCommand Ok = new MessageBoxCommand
        {
            Caption = nameof(Ok),
        };

        public static MessageBoxCommand Cancel = new MessageBoxCommand
        {
            Caption = nameof(Cancel),
        };

        public static MessageBoxCommand Yes = new MessageBoxCommand
        {
            Caption = nameof(Yes),
        };

        public static MessageBoxCommand No = new MessageBoxCommand
        {
            Caption = nameof(No),
        };
    }
}
