/*
 * Shows three Core facilities in turn. A RoundWon handler is subscribed through EventPublisher and
 * two events are published to it. Decimal prices are formatted after a sample template and
 * compared as a percentage. A TeamScore message is serialized into a BinaryStream whose bytes are
 * printed as hex.
 */
using System;
using Selvovan.NetCode.Serialization.Serializers;
using Selvovan.Standoff.Core;

EventPublisher.Subscribe<RoundWon>(@event => Console.WriteLine($"Round {@event.Round} won by {@event.Team}"));
EventPublisher.Publish(new RoundWon { Round = 1, Team = Team.Ct });
EventPublisher.Publish(new RoundWon { Round = 2, Team = Team.Tr });

decimal price = 9876.5m, salePrice = 4938.25m;
Console.WriteLine($"Price: {price.ToLocalizedPriceN2Format("1 234,56 ₽")} ({price.ToLocalizedPriceN0Format("1 234,56 ₽")})");
// salePrice is exactly half of price, so the difference printed is 50, as in the 9.99 to 4.99 case
// in RulesTests.
Console.WriteLine($"Sale: {salePrice.ToLocalizedPriceN2Format("1 234,56 ₽")}, {price.RoundedPercentageDifference(salePrice)}% off");

BinaryStream stream = new BinaryStream();
new TeamScore { Team = Team.Ct, Score = 16 }.Serialize(stream);
// RulesTests expects Team.Ct to be written as byte 2 and ToArray to return only the written bytes,
// so this prints 02-10, with the score 16 as hex 10.
Console.WriteLine($"Bytes: {BitConverter.ToString(stream.ToArray())}");

class RoundWon : BaseEvent
{
  public int Round;
  public Team Team;
}

class TeamScore : SerializableMessage
{
  public Team Team;
  public byte Score;

  /// <summary>
  /// Reads in the same order Serialize writes, one byte for Team and then one for Score.
  /// </summary>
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
