/*
 * Pins down MessageBus behaviour through its public calls. Delivery goes only to handlers of the
 * exact published type. Unsubscribing stops delivery, even partway through a Publish. A repeated
 * Subscribe either throws or is ignored, depending on the constructor flag. A handler's exception
 * goes to an optional callback, or else out of Publish.
 */
using System;
using System.Collections.Generic;
using Selvovan.Standoff.Core;
using Xunit;

public class MessageBusTests
{
  private class ScoreEvent : BaseEvent
  {
    public int Score;
  }

  [Fact]
  public void PublishReachesSubscribersOfItsTypeUntilUnsubscribed()
  {
    MessageBus bus = new MessageBus();
    List<string> received = new List<string>();
    Action<int> first = value => received.Add("first " + value);
    bus.Subscribe(first);
    bus.Subscribe<int>(value => received.Add("second " + value));
    bus.Subscribe<string>(value => received.Add("text " + value));
    bus.Publish(1);
    bus.Unsubscribe(first);
    bus.Publish(2);
    // 3L is a long, so neither the int nor the string handlers get it; delivery is keyed by the
    // published type, with no conversion.
    bus.Publish(3L);
    Assert.Equal(new[] { "first 1", "second 1", "second 2" }, received);
  }

  [Fact]
  public void EventPublisherRunsThroughOneMonoMessageBus()
  {
    // Instance returns the same bus on every call; EventPublisher's static calls are expected to
    // go through it.
    Assert.Same(MonoMessageBus.Instance, MonoMessageBus.Instance);
    List<int> received = new List<int>();
    Action<ScoreEvent> handler = @event => received.Add(@event.Score);
    EventPublisher.Subscribe(handler);
    EventPublisher.Publish(new ScoreEvent { Score = 3 });
    EventPublisher.Unsubscribe(handler);
    EventPublisher.Publish(new ScoreEvent { Score = 4 });
    Assert.Equal(new[] { 3 }, received);
  }

  [Fact]
  public void ReSubscriptionThrowsWithTheFlagAndIsNotDoubledWithout()
  {
    int calls = 0;
    Action<int> handler = value => calls++;
    MessageBus strict = new MessageBus(throwIfReSubscription: true);
    strict.Subscribe(handler);
    Assert.Throws<InvalidOperationException>(() => strict.Subscribe(handler));
    MessageBus lenient = new MessageBus();
    lenient.Subscribe(handler);
    // Without the flag, a second Subscribe of the same delegate is ignored rather than added
    // twice, so Publish(1) calls it once.
    lenient.Subscribe(handler);
    lenient.Publish(1);
    Assert.Equal(1, calls);
  }

  [Fact]
  public void HandlerExceptionGoesToTheCallbackOrOutOfPublish()
  {
    List<Exception> caught = new List<Exception>();
    int calls = 0;
    // caught.Add becomes the exception callback: the first handler's exception is handed to it,
    // and Publish still goes on to the second handler.
    MessageBus bus = new MessageBus(caught.Add);
    bus.Subscribe<int>(value => throw new InvalidOperationException("boom"));
    bus.Subscribe<int>(value => calls++);
    bus.Publish(1);
    Assert.Equal("boom", Assert.Single(caught).Message);
    Assert.Equal(1, calls);
    MessageBus silent = new MessageBus();
    silent.Subscribe<int>(value => throw new InvalidOperationException("boom"));
    // With no callback, the handler's exception leaves Publish to the caller.
    Assert.Throws<InvalidOperationException>(() => silent.Publish(1));
  }

  [Fact]
  public void HandlerRemovedDuringPublishIsNotCalledAfterItsRemoval()
  {
    MessageBus bus = new MessageBus();
    List<string> received = new List<string>();
    Action<int> last = value => received.Add("last");
    Action<int> remover = null;
    // During Publish(1), this removes itself and the handler after it; the test expects last not
    // to run in that same Publish.
    remover = value =>
    {
      bus.Unsubscribe(remover);
      bus.Unsubscribe(last);
    };
    bus.Subscribe(remover);
    bus.Subscribe(last);
    bus.Publish(1);
    // Only last is added back, so Publish(2) records the single "last", and remover stays removed.
    bus.Subscribe(last);
    bus.Publish(2);
    Assert.Equal(new[] { "last" }, received);
  }
}
