/*
 * Wraps one user value so that holders compare, hash and print by that value under the type's
 * default comparer.
 */
using System.Collections.Generic;

internal sealed class UserHolder<TUser>
{
    public UserHolder(TUser User)
    {
        this.User = User;
    }

    public TUser User { get; }

    public override bool Equals(object obj)
    {
        UserHolder<TUser> temp = obj as UserHolder<TUser>;
        UserHolder<TUser> other = temp;
        // A null or differently typed obj fails the cast and yields false.
        return this == other || (other != null && EqualityComparer<TUser>.Default.Equals(User, other.User));
    }

    public override int GetHashCode()
    {
        return unchecked(-883095103 * -1521134295 + EqualityComparer<TUser>.Default.GetHashCode(User));
    }

    public override string ToString()
    {
        // A null user reaches the format as null, which string.Format renders as empty text.
        return string.Format(ResourceStrings.Lookup(9850), User?.ToString());
    }
}
