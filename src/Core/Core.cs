/*
 * Shared core helpers: extension methods that copy a BinaryStream's written bytes and format
 * decimals to match a localized price template, a table of Unity layer indices, masks and names
 * with static switches, and an in-process publish/subscribe bus. EventPublisher forwards to a
 * MonoMessageBus singleton created on first use, which wraps a MessageBus that logs handler
 * exceptions through Debug.LogException. MessageBus keeps one handler list per message type,
 * chosen by the compile-time type argument, and holds back unsubscriptions made during a publish
 * until that publish ends. MonoBehaviourRef records whether a component was non-null when wrapped.
 */
using Selvovan.NetCode.Serialization.Serializers;
using Il2CppDummyDll;
using JetBrains.Annotations;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using UnityEngine;

namespace Selvovan.Standoff.Core
{
  [Token(Token = "0x2000003")]
  public static class BinaryStreamExtensions
  {
    [Token(Token = "0x6000002")]
    [Address(RVA = "0x1038C78", Offset = "0x1038C78", VA = "0x1038C78")]
    public static byte[] ToArray(this BinaryStream binaryStream)
    {
      // The range slice allocates a new array with only the first Length bytes of Buffer, so
      // unused capacity is left out and later writes to the stream do not alter the returned copy;
      // a Length of 0 gives an empty array.
      return binaryStream.Buffer[..binaryStream.Length];
    }
  }

  [Token(Token = "0x2000004")]
  public static class DecimalExtensions
  {
    /// <summary>
    /// Used on the matched number only: one non-digit followed by exactly two digits at its end
    /// counts as the decimal separator, e.g. "." in "1,234.56"; "1,000" has no match.
    /// </summary>
    [Token(Token = "0x4000001")]
    [FieldOffset(Offset = "0x0")]
    private static readonly Regex regexLocalizedDecimalN2;

    /// <summary>
    /// Spans from the first digit to the last digit of the template, taking in any separators
    /// between them: in "$1,234.56" it matches "1,234.56" at index 1.
    /// </summary>
    [Token(Token = "0x4000002")]
    [FieldOffset(Offset = "0x4")]
    private static readonly Regex regexAllDigits;

    /// <summary>
    /// Run on the integer part only, so the first run of non-digits found there becomes the group
    /// separator.
    /// </summary>
    [Token(Token = "0x4000003")]
    [FieldOffset(Offset = "0x8")]
    private static readonly Regex regexAllNotDigits;

    [Token(Token = "0x6000003")]
    [Address(RVA = "0x1038D14", Offset = "0x1038D14", VA = "0x1038D14")]
    public static int RoundedPercentageDifference(this decimal original, decimal comparable)
    {
      // Gives the change from original to comparable as a whole percentage of original, with a
      // zero original returning 0 rather than dividing by zero. Example: 200 and 150 give 50 / 200
      // * 100 = 25; 100 and 125 give -25; 8 and 7.8 give 2.5, rounded away from zero to 3. A
      // result outside the int range makes the cast throw OverflowException.
      return original == 0m ? 0 : (int)Math.Round((original - comparable) / original * 100m, MidpointRounding.AwayFromZero);
    }

    [Token(Token = "0x6000004")]
    [Address(RVA = "0x1038FB0", Offset = "0x1038FB0", VA = "0x1038FB0")]
    public static bool HasDecimal(this decimal @decimal)
    {
      // Decimal equality ignores trailing zeros, so 3.00 gives false while 3.50 gives true because
      // its truncation 3 differs.
      return decimal.Truncate(@decimal) != @decimal;
    }

    [Token(Token = "0x6000005")]
    [Address(RVA = "0x1039164", Offset = "0x1039164", VA = "0x1039164")]
    public static string ToLocalizedPriceN0Format(this decimal @decimal, string localizedPriceTemplate)
    {
      // N0 rounds to a whole number and N2 (below) always shows two fractional digits; both take
      // their separators from the template.
      return @decimal.ToLocalizedString(localizedPriceTemplate, "N0");
    }

    [Token(Token = "0x6000006")]
    [Address(RVA = "0x1039AEC", Offset = "0x1039AEC", VA = "0x1039AEC")]
    public static string ToLocalizedPriceN2Format(this decimal @decimal, string localizedPriceTemplate)
    {
      return @decimal.ToLocalizedString(localizedPriceTemplate, "N2");
    }

    [Token(Token = "0x6000007")]
    [Address(RVA = "0x1039214", Offset = "0x1039214", VA = "0x1039214")]
    private static string ToLocalizedString(this decimal @decimal, string localizedTemplate, string format)
    {
      // A null template is matched as empty, which has no digits, so it takes the
      // invariant-culture fallback below instead of reaching the Substring calls.
      Match number = regexAllDigits.Match(localizedTemplate ?? string.Empty);
      if (!number.Success)
      {
        // A template with no digits is ignored entirely and the value comes back alone, e.g.
        // 1234.5 with N2 gives "1,234.50".
        return @decimal.ToString(format, CultureInfo.InvariantCulture);
      }
      Match decimalSeparator = regexLocalizedDecimalN2.Match(number.Value);
      // Cutting at the decimal separator keeps the fractional digits out of the group-separator
      // search.
      string integerPart = decimalSeparator.Success ? number.Value.Substring(0, decimalSeparator.Index) : number.Value;
      Match groupSeparator = regexAllNotDigits.Match(integerPart);
      // Only the two separators are copied from the template; every other formatting setting is
      // the NumberFormatInfo default. Without a decimal match the separator falls back to ".";
      // without a group match grouping uses an empty separator, so "12,34" as template yields no
      // thousands grouping.
      NumberFormatInfo numberFormat = new NumberFormatInfo
      {
        NumberDecimalSeparator = decimalSeparator.Success ? decimalSeparator.Value : ".",
        NumberGroupSeparator = groupSeparator.Success ? groupSeparator.Value : string.Empty
      };
      // Replaces just the digit span and keeps the text around it. Trace: template "$1,234.56",
      // value 9876.5, N2: number "1,234.56" at index 1, decimal ".", integer part "1,234", group
      // ","; formatted "9,876.50"; result "$9,876.50".
      return localizedTemplate.Substring(0, number.Index) + @decimal.ToString(format, numberFormat) + localizedTemplate.Substring(number.Index + number.Length);
    }

    [Token(Token = "0x6000008")]
    [Address(RVA = "0x1039B9C", Offset = "0x1039B9C", VA = "0x1039B9C")]
    static DecimalExtensions()
    {
      regexLocalizedDecimalN2 = new Regex(@"\D(?=\d{2}$)");
      regexAllDigits = new Regex(@"\d(.*\d)?");
      regexAllNotDigits = new Regex(@"\D+");
    }
  }

  public abstract class BaseEvent
  {
  }

  [Token(Token = "0x2000006")]
  public class EventPublisher
  {
    /// <summary>
    /// Dispatch is keyed on T, not on the event's runtime type, so a derived event published as
    /// BaseEvent reaches only BaseEvent subscribers. The first call through any of these methods
    /// creates the MonoMessageBus GameObject.
    /// </summary>
    [Token(Token = "0x600000E")]
    public static void Publish<T>([NotNull] T @event) where T : BaseEvent
    {
      MonoMessageBus.Instance.Publish(@event);
    }

    [Token(Token = "0x600000F")]
    public static void Subscribe<T>([NotNull] Action<T> handler) where T : BaseEvent
    {
      MonoMessageBus.Instance.Subscribe(handler);
    }

    [Token(Token = "0x6000010")]
    public static void Unsubscribe<T>([NotNull] Action<T> handler) where T : BaseEvent
    {
      MonoMessageBus.Instance.Unsubscribe(handler);
    }
  }

  [Token(Token = "0x2000008")]
  public class Layers
  {
    [Token(Token = "0x4000008")]
    public const int Default = 0;

    [Token(Token = "0x4000009")]
    public const int IgnoreRaycast = 2;

    [Token(Token = "0x400000A")]
    public const int Water = 4;

    [Token(Token = "0x400000B")]
    public const int LevelZone = 7;

    [Token(Token = "0x400000C")]
    public const int Fps = 8;

    [Token(Token = "0x400000D")]
    public const int CharacterControllerTrigger = 9;

    [Token(Token = "0x400000E")]
    public const int Weapon = 10;

    [Token(Token = "0x400000F")]
    public const int Character = 11;

    [Token(Token = "0x4000010")]
    public const int Player = 12;

    [Token(Token = "0x4000011")]
    public const int BulletLayer = 14;

    [Token(Token = "0x4000012")]
    public const int DynamicOcclusion = 15;

    [Token(Token = "0x4000013")]
    public const int CustomGameComponent = 16;

    [Token(Token = "0x4000014")]
    public const int InventoryInspect = 17;

    [Token(Token = "0x4000015")]
    public const int BulletTraceCameraTrigger = 19;

    [Token(Token = "0x4000016")]
    public const int EnvironmentalSoundZoneLayer = 20;

    [Token(Token = "0x4000017")]
    public const int EnvironmentalSoundTriggerLayer = 21;

    [Token(Token = "0x4000018")]
    public const int Grenade = 22;

    [Token(Token = "0x4000019")]
    public const int DecalsLayer = 23;

    [Token(Token = "0x400001A")]
    public const int VisibilityObstructor = 24;

    [Token(Token = "0x400001B")]
    public const int GrenadeDynamicCollision = 25;

    [Token(Token = "0x400001C")]
    public const int MainCameraPostProcessLayer = 26;

    [Token(Token = "0x400001D")]
    public const int FPSCameraPostProcessLayer = 27;

    [Token(Token = "0x400001E")]
    public const int ReverberationZone = 28;

    [Token(Token = "0x400001F")]
    public const int SantaHatLayer = 30;

    [Token(Token = "0x4000020")]
    public const int ColliderCheatDetectionLayer = 30;

    [Token(Token = "0x4000021")]
    public const int CharmSimulation = 31;

    [Token(Token = "0x4000022")]
    public const string DefaultLayerName = "Default";

    [Token(Token = "0x4000023")]
    public const string WaterLayerName = "Water";

    [Token(Token = "0x4000024")]
    public const string PlayerHitboxName = "PlayerHitbox";

    [Token(Token = "0x4000025")]
    public const string PlayerHitTriggerName = "PlayerHitTrigger";

    [Token(Token = "0x4000026")]
    public const string VisibilityObstructorLayerName = "VisibilityObstructor";

    /// <summary>
    /// Each mask is 1 shifted left by a layer index, as Unity physics queries expect: 16384 is 1
    /// &lt;&lt; 14 (BulletLayer), 4194304 is 1 &lt;&lt; 22 (Grenade), 16 is 1 &lt;&lt; 4 (Water), 1
    /// is 1 &lt;&lt; 0 (Default).
    /// </summary>
    [Token(Token = "0x4000027")]
    public const int BulletLayerMask = 16384;

    [Token(Token = "0x4000028")]
    public const int GrenadeLayerMask = 4194304;

    [Token(Token = "0x4000029")]
    public const int WaterLayerMask = 16;

    [Token(Token = "0x400002A")]
    public const int LevelZoneLayerMask = 128;

    [Token(Token = "0x400002B")]
    public const int FpsLayerMask = 256;

    [Token(Token = "0x400002C")]
    public const int DefaultLayerMask = 1;

    [Token(Token = "0x400002D")]
    public const int DecalsLayerMask = 8388608;

    [Token(Token = "0x400002E")]
    public const int BulletTraceCameraTriggerMask = 524288;

    [Token(Token = "0x400002F")]
    public const int ColliderCheatDetectionLayerMask = 1073741824;

    [Token(Token = "0x4000030")]
    public const int ReverberationZoneMask = 268435456;

    [Token(Token = "0x4000031")]
    private const string BulletLayerName = "BulletLayer";

    [Token(Token = "0x4000032")]
    private const string DynamicOcclusionLayerName = "DynamicOcclusion";

    /// <summary>
    /// 32768 is 1 &lt;&lt; 15, the DynamicOcclusion index.
    /// </summary>
    [Token(Token = "0x4000033")]
    private const int DynamicOcclusionMask = 32768;

    /// <summary>
    /// The getters read these switches on every call, so a change affects only later calls; results
    /// already handed out are not updated.
    /// </summary>
    [Token(Token = "0x4000034")]
    [FieldOffset(Offset = "0x0")]
    public static bool UseBulletLayer;

    [Token(Token = "0x4000035")]
    [FieldOffset(Offset = "0x1")]
    public static bool UseDynamicOcclusionLayer;

    [Token(Token = "0x4000036")]
    [FieldOffset(Offset = "0x2")]
    public static bool UseDynamicOcclusionLayerAsVisibilityObstructorLayer;

    [Token(Token = "0x6000015")]
    [Address(RVA = "0x1039E34", Offset = "0x1039E34", VA = "0x1039E34")]
    public static int GetBulletOrDefaultLayerMask()
    {
      return UseBulletLayer ? BulletLayerMask : DefaultLayerMask;
    }

    [Token(Token = "0x6000016")]
    [Address(RVA = "0x1039EA4", Offset = "0x1039EA4", VA = "0x1039EA4")]
    public static int GetDynamicOcclusionOrDefaultMask()
    {
      return UseDynamicOcclusionLayer ? DynamicOcclusionMask : DefaultLayerMask;
    }

    [Token(Token = "0x6000017")]
    [Address(RVA = "0x1039F14", Offset = "0x1039F14", VA = "0x1039F14")]
    public static string GetBulletOrDefaultLayerName()
    {
      return UseBulletLayer ? BulletLayerName : DefaultLayerName;
    }

    [Token(Token = "0x6000018")]
    [Address(RVA = "0x1039FBC", Offset = "0x1039FBC", VA = "0x1039FBC")]
    public static string GetDynamicOcclusionOrDefaultLayerName()
    {
      return UseDynamicOcclusionLayer ? DynamicOcclusionLayerName : DefaultLayerName;
    }

    [Token(Token = "0x6000019")]
    [Address(RVA = "0x103A064", Offset = "0x103A064", VA = "0x103A064")]
    public static string GetVisibilityObstructorOrDynamicOcclusionLayerName()
    {
      // With the switch on, the result still depends on UseDynamicOcclusionLayer and so can be
      // "Default"; with it off it is always "VisibilityObstructor".
      return UseDynamicOcclusionLayerAsVisibilityObstructorLayer ? GetDynamicOcclusionOrDefaultLayerName() : VisibilityObstructorLayerName;
    }

    [Token(Token = "0x600001B")]
    [Address(RVA = "0x103A1A0", Offset = "0x103A1A0", VA = "0x103A1A0")]
    static Layers()
    {
    }
  }

  [Token(Token = "0x2000009")]
  public class MessageBus : IMessageBus
  {
    [Token(Token = "0x4000037")]
    [FieldOffset(Offset = "0x8")]
    private readonly Action<Exception> _onCatchUnhandledException;

    [Token(Token = "0x4000038")]
    [FieldOffset(Offset = "0xC")]
    private readonly bool _throwIfReSubscription;

    /// <summary>
    /// One HandlerInfo per message type; an entry is removed once no live handler remains, so a
    /// later Subscribe builds a fresh one.
    /// </summary>
    [Token(Token = "0x4000039")]
    [FieldOffset(Offset = "0x10")]
    private readonly Dictionary<Type, IHandlerInfo> handlers;

    public MessageBus(Action<Exception> onCatchUnhandledException = null, bool throwIfReSubscription = false)
    {
      _onCatchUnhandledException = onCatchUnhandledException;
      _throwIfReSubscription = throwIfReSubscription;
      handlers = new Dictionary<Type, IHandlerInfo>();
    }

    [Token(Token = "0x600001D")]
    public void Subscribe<T>(Action<T> handler)
    {
      if (!handlers.TryGetValue(typeof(T), out IHandlerInfo handlerInfo))
      {
        handlerInfo = new HandlerInfo<T>(_onCatchUnhandledException);
        handlers.Add(typeof(T), handlerInfo);
      }
      HandlerInfo<T> typedHandlerInfo = (HandlerInfo<T>)handlerInfo;
      // Delegate equality compares target and method, so subscribing the same method on the same
      // instance again is ignored or throws, depending on the constructor flag.
      if (typedHandlerInfo.HasAction(handler))
      {
        if (_throwIfReSubscription)
        {
          throw new InvalidOperationException($"The handler is already subscribed to {typeof(T)}.");
        }
        return;
      }
      typedHandlerInfo.Add(handler);
    }

    [Token(Token = "0x600001E")]
    public void Unsubscribe<T>(Action<T> handler)
    {
      if (handlers.TryGetValue(typeof(T), out IHandlerInfo handlerInfo))
      {
        HandlerInfo<T> typedHandlerInfo = (HandlerInfo<T>)handlerInfo;
        typedHandlerInfo.Remove(handler);
        // During a publish the handler is only marked as removed; HasActions ignores marked
        // handlers, so the type's entry can still be dropped here while that publish finishes.
        if (!typedHandlerInfo.HasActions())
        {
          handlers.Remove(typeof(T));
        }
      }
    }

    [Token(Token = "0x600001F")]
    public void Publish<T>(T message)
    {
      // Looks up by typeof(T) only; publishing a type with no subscribers does nothing.
      if (handlers.TryGetValue(typeof(T), out IHandlerInfo handlerInfo))
      {
        handlerInfo.Invoke(message);
      }
    }

    [Token(Token = "0x200000A")]
    private interface IHandlerInfo
    {
      [Token(Token = "0x6000020")]
      void Invoke(object value);
    }

    [Token(Token = "0x200000B")]
    private sealed class HandlerInfo<T> : IHandlerInfo
    {
      [Token(Token = "0x400003A")]
      [FieldOffset(Offset = "0x0")]
      private readonly Action<Exception> _onCatchException;

      [Token(Token = "0x400003B")]
      [FieldOffset(Offset = "0x0")]
      private readonly List<Action<T>> actions;

      /// <summary>
      /// Handlers unsubscribed during a publish; they are skipped for the rest of that publish and
      /// pruned from actions when it ends.
      /// </summary>
      [Token(Token = "0x400003C")]
      [FieldOffset(Offset = "0x0")]
      private readonly List<Action<T>> removed;

      /// <summary>
      /// True only while Invoke runs; it decides whether Remove deletes at once or defers.
      /// </summary>
      [Token(Token = "0x400003D")]
      [FieldOffset(Offset = "0x0")]
      private bool invokeProcess;

      public HandlerInfo(Action<Exception> onCatchException)
      {
        _onCatchException = onCatchException;
        actions = new List<Action<T>>();
        removed = new List<Action<T>>();
      }

      [Token(Token = "0x6000022")]
      public void Invoke(object value)
      {
        Invoke((T)value);
      }

      [Token(Token = "0x6000023")]
      public void Add(Action<T> action)
      {
        // Subscribing again after a deferred removal cancels the removal, so the handler keeps its
        // place in the list instead of being added twice.
        if (!removed.Remove(action))
        {
          actions.Add(action);
        }
      }

      [Token(Token = "0x6000024")]
      public void Remove(Action<T> action)
      {
        if (invokeProcess)
        {
          removed.Add(action);
        }
        else
        {
          actions.Remove(action);
        }
      }

      [Token(Token = "0x6000025")]
      public bool HasActions()
      {
        // Counts only handlers not pending removal, so a list whose every entry is marked counts
        // as empty.
        return actions.Exists(action => !removed.Contains(action));
      }

      [Token(Token = "0x6000026")]
      public bool HasAction(Action<T> action)
      {
        return actions.Contains(action) && !removed.Contains(action);
      }

      [Token(Token = "0x6000027")]
      private void Invoke(T value)
      {
        invokeProcess = true;
        try
        {
          // Iterates over a copy, so handlers added during this publish are not called until the
          // next one.
          foreach (Action<T> action in actions.ToArray())
          {
            // Skips handlers unsubscribed earlier in this same publish, even though the snapshot
            // still holds them.
            if (!HasAction(action))
            {
              continue;
            }
            // With an exception callback set, a throwing handler is reported and the rest still
            // run; without one the exception escapes, the remaining handlers are skipped, and the
            // finally block below still applies pending removals.
            try
            {
              action(value);
            }
            catch (Exception exception) when (_onCatchException != null)
            {
              _onCatchException(exception);
            }
          }
        }
        finally
        {
          // Clears the flag before pruning, then removes every marked handler and empties the
          // marks, so the next publish starts with only live handlers.
          invokeProcess = false;
          actions.RemoveAll(removed.Contains);
          removed.Clear();
        }
      }
    }
  }

  /// <summary>
  /// Wraps a component together with whether it was non-null when wrapped; it is built only through
  /// the implicit conversion from T.
  /// </summary>
  [Token(Token = "0x200000D")]
  public readonly struct MonoBehaviourRef<T> where T : MonoBehaviour
  {
    [Token(Token = "0x4000040")]
    [FieldOffset(Offset = "0x0")]
    private readonly T _value;

    [Token(Token = "0x4000041")]
    [FieldOffset(Offset = "0x0")]
    private readonly bool _hasValue;

    [Token(Token = "0x17000001")]
    public bool HasValue
    {
      [Token(Token = "0x600002B")]
      get
      {
        return _hasValue;
      }
    }

    [Token(Token = "0x17000002")]
    public T Value
    {
      [Token(Token = "0x600002C")]
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get
      {
        return _value;
      }
    }

    [Token(Token = "0x600002D")]
    private MonoBehaviourRef(T value)
    {
      _value = value;
      // Uses Unity's overloaded null check once, at construction, so HasValue keeps that answer
      // even if the object is destroyed later.
      _hasValue = value != null;
    }

    [Token(Token = "0x600002E")]
    public static implicit operator MonoBehaviourRef<T>(T value)
    {
      return new MonoBehaviourRef<T>(value);
    }
  }

  [Token(Token = "0x200000E")]
  public class MonoMessageBus : MonoBehaviour, IMessageBus
  {
    [Token(Token = "0x4000042")]
    [FieldOffset(Offset = "0xC")]
    private readonly IMessageBus _messageBus;

    [Token(Token = "0x4000043")]
    [FieldOffset(Offset = "0x0")]
    private static MonoMessageBus _instance;

    public MonoMessageBus()
    {
      // Handler exceptions are logged through Debug.LogException and do not stop the other
      // handlers for that message.
      _messageBus = new MessageBus(Debug.LogException);
    }

    [Token(Token = "0x17000003")]
    public static MonoMessageBus Instance
    {
      [Token(Token = "0x600002F")]
      [Address(RVA = "0x103A2BC", Offset = "0x103A2BC", VA = "0x103A2BC")]
      get
      {
        // Unity's null check also treats a destroyed instance as null. AddComponent runs Awake
        // right away, which stores the new component in _instance, so the getter returns it on the
        // same call.
        if (_instance == null)
        {
          new GameObject(nameof(MonoMessageBus)).AddComponent<MonoMessageBus>();
        }
        return _instance;
      }
    }

    [Token(Token = "0x6000030")]
    [Address(RVA = "0x103A428", Offset = "0x103A428", VA = "0x103A428")]
    private void Awake()
    {
      _instance = this;
    }

    [Token(Token = "0x6000031")]
    public void Publish<T>(T message)
    {
      _messageBus.Publish(message);
    }

    [Token(Token = "0x6000032")]
    public void Subscribe<T>(Action<T> handler)
    {
      _messageBus.Subscribe(handler);
    }

    [Token(Token = "0x6000033")]
    public void Unsubscribe<T>(Action<T> handler)
    {
      _messageBus.Unsubscribe(handler);
    }
  }

  [Token(Token = "0x2000007")]
  public interface IMessageBus
  {
    [Token(Token = "0x6000012")]
    void Publish<T>(T message);

    [Token(Token = "0x6000013")]
    void Subscribe<T>(Action<T> handler);

    [Token(Token = "0x6000014")]
    void Unsubscribe<T>(Action<T> handler);
  }

  /// <summary>
  /// Message types that read their own fields from a BinaryStream and write them back to one; each
  /// subclass supplies both directions.
  /// </summary>
  [Token(Token = "0x200000F")]
  public abstract class SerializableMessage
  {
    [Token(Token = "0x6000035")]
    public abstract void Deserialize(BinaryStream reader);

    [Token(Token = "0x6000036")]
    public abstract void Serialize(BinaryStream writer);
  }

  /// <summary>
  /// Stored in one byte, with None as the zero default.
  /// </summary>
  [Token(Token = "0x2000010")]
  public enum Team : byte
  {
    [Token(Token = "0x4000045")]
    None = 0,
    [Token(Token = "0x4000046")]
    Tr = 1,
    [Token(Token = "0x4000047")]
    Ct = 2,
    [Token(Token = "0x4000048")]
    Spectator = 3
  }
}
