/*
 * Checks the smaller Core helpers. A two-byte message is serialized and the written bytes are
 * compared. Decimal prices are formatted after a sample price template and compared as a
 * percentage. Layer getters follow three static flags. MonoBehaviourRef has a value only when
 * converted from a component.
 */
using Selvovan.NetCode.Serialization.Serializers;
using Selvovan.Standoff.Core;
using UnityEngine;
using Xunit;

public class RulesTests
{
  private class TeamMessage : SerializableMessage
  {
    public Team Team;
    public byte Score;

    public override void Deserialize(BinaryStream reader)
    {
      Team = (Team)reader.ReadByte();
      Score = reader.ReadByte();
    }

    public override void Serialize(BinaryStream writer)
    {
      writer.WriteByte((byte)Team);
      writer.WriteByte(Score);
    }
  }

  [Fact]
  public void ToArrayGivesOnlyTheBytesWritten()
  {
    BinaryStream stream = new BinaryStream();
    new TeamMessage { Team = Team.Ct, Score = 7 }.Serialize(stream);
    // The new stream's buffer is larger than two bytes, yet ToArray must return just Team.Ct as 2
    // and Score 7.
    Assert.Equal(new byte[] { 2, 7 }, stream.ToArray());
  }

  /// <summary>
  /// Each row gives price, template, expected two-decimal text and expected whole-number text. The
  /// template's grouping, separator and symbol place carry over: 9876.5 with "1 234,56 ₽" gives "9
  /// 876,50 ₽", rounded to "9 877 ₽". An empty or null template gives plain "4.99" and "5".
  /// </summary>
  [Theory]
  [InlineData(9876.5, "1 234,56 ₽", "9 876,50 ₽", "9 877 ₽")]
  [InlineData(1500, "¥1,200", "¥1,500.00", "¥1,500")]
  [InlineData(4.99, "$0.99", "$4.99", "$5")]
  [InlineData(4.99, "", "4.99", "5")]
  [InlineData(4.99, null, "4.99", "5")]
  public void PricesFollowTheTemplate(double price, string template, string n2, string n0)
  {
    // Attribute arguments cannot be decimal, so the price arrives as double and is cast here.
    Assert.Equal(n2, ((decimal)price).ToLocalizedPriceN2Format(template));
    Assert.Equal(n0, ((decimal)price).ToLocalizedPriceN0Format(template));
  }

  [Fact]
  public void PriceRules()
  {
    Assert.True(4.99m.HasDecimal());
    Assert.False(5.00m.HasDecimal());
    // The difference is taken relative to the first value and rounded. (10 − 7.5) / 10 gives 25.
    // (9.99 − 4.99) / 9.99 is about 50.05, which gives 50. A larger second value gives a negative
    // result, and a zero first value gives 0.
    Assert.Equal(25, 10m.RoundedPercentageDifference(7.5m));
    Assert.Equal(50, 9.99m.RoundedPercentageDifference(4.99m));
    Assert.Equal(-20, 100m.RoundedPercentageDifference(120m));
    Assert.Equal(0, 0m.RoundedPercentageDifference(5m));
  }

  [Fact]
  public void LayersFollowTheFlags()
  {
    // The flags are static and shared, so all three are set before each group of checks. With them
    // off, every getter falls back to the default layer, except the visibility-obstructor name.
    Layers.UseBulletLayer = Layers.UseDynamicOcclusionLayer = Layers.UseDynamicOcclusionLayerAsVisibilityObstructorLayer = false;
    Assert.Equal(Layers.DefaultLayerMask, Layers.GetBulletOrDefaultLayerMask());
    Assert.Equal(Layers.DefaultLayerMask, Layers.GetDynamicOcclusionOrDefaultMask());
    Assert.Equal(Layers.DefaultLayerName, Layers.GetBulletOrDefaultLayerName());
    Assert.Equal(Layers.DefaultLayerName, Layers.GetDynamicOcclusionOrDefaultLayerName());
    Assert.Equal(Layers.VisibilityObstructorLayerName, Layers.GetVisibilityObstructorOrDynamicOcclusionLayerName());
    Layers.UseBulletLayer = Layers.UseDynamicOcclusionLayer = Layers.UseDynamicOcclusionLayerAsVisibilityObstructorLayer = true;
    Assert.Equal(Layers.BulletLayerMask, Layers.GetBulletOrDefaultLayerMask());
    // With the flags on, the dynamic-occlusion mask is the single bit at index DynamicOcclusion.
    Assert.Equal(1 << Layers.DynamicOcclusion, Layers.GetDynamicOcclusionOrDefaultMask());
    Assert.Equal("BulletLayer", Layers.GetBulletOrDefaultLayerName());
    Assert.Equal("DynamicOcclusion", Layers.GetDynamicOcclusionOrDefaultLayerName());
    Assert.Equal("DynamicOcclusion", Layers.GetVisibilityObstructorOrDynamicOcclusionLayerName());
  }

  [Fact]
  public void MonoBehaviourRefHasAValueOnlyFromAComponent()
  {
    MonoBehaviour component = new MonoBehaviour();
    MonoBehaviourRef<MonoBehaviour> reference = component;
    Assert.True(reference.HasValue);
    Assert.Same(component, reference.Value);
    // A null cast, or the default value, gives a reference with no value.
    Assert.False(((MonoBehaviourRef<MonoBehaviour>)null).HasValue);
    Assert.False(default(MonoBehaviourRef<MonoBehaviour>).HasValue);
  }
}
