// Stand-in for the Standard.Licensing library (not served by any registry): the licence holder.
namespace Standard.Licensing;

public sealed class Customer
{
    public Customer(string name, string email)
    {
        Name = name;
        Email = email;
    }

    public string Name { get; }

    public string Email { get; }
}
