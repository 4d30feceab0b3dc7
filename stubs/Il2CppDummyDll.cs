// Stand-in for the Il2CppDummyDll attributes that mark the dumped game's tokens, addresses and field offsets.
using System;

namespace Il2CppDummyDll
{
  public class TokenAttribute : Attribute
  {
    public string Token { get; set; }
  }

  public class AddressAttribute : Attribute
  {
    public string RVA { get; set; }

    public string Offset { get; set; }

    public string VA { get; set; }
  }

  public class FieldOffsetAttribute : Attribute
  {
    public string Offset { get; set; }
  }
}
