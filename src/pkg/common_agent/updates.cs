using Google.Protobuf.WellKnownTypes;

namespace common_agent
{
    /// Receives the updates that the agent sends to its gateway
    public interface IService
    {
        void UpdateValue(Gateway.Update update);
    }

    public class UpdateBuilder
    {
        private readonly Gateway.Update _update = new Gateway.Update();

        public void AddDelta(ulong thingId, string name, Gateway.Delta.Types.DeltaType type, Value value)
        {
            _update.Deltas.Add(new Gateway.Delta { ThingId = thingId, Name = name, Type = type, Value = value });
        }

        public int Count()
        {
            return _update.Deltas.Count;
        }

        public Gateway.Update Get()
        {
            return _update;
        }
    }

    public static class ProtoUtils
    {
        /// An update of the thing's state (such as "connected" or "with_error") with its message
        public static Gateway.Update StateUpdate(ulong thingId, string state, string message)
        {
            var updates = new UpdateBuilder();
            updates.AddDelta(thingId, state, Gateway.Delta.Types.DeltaType.SetState, Value.ForString(message));
            return updates.Get();
        }
    }
}
