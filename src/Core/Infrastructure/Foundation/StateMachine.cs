/*
 * Holds one enum value as the current state and raises, on each real change, Exited with the old
 * state, then Entered with the new one, then Changed with both.
 */
using System;

namespace Core.Infrastructure.Foundation
{
    public class StateMachine<T> where T : Enum
    {
        public T State { get; private set; }

        public event Action<T, T> Changed;
        public event Action<T> Entered;
        public event Action<T> Exited;

        public StateMachine(T initialState)
        {
            State = initialState;
        }

        public bool Is(T state) => State.Equals(state);

        public void Set(T state)
        {
            // Setting the current state again does nothing and raises no events.
            if (State.Equals(state))
            {
                return;
            }

            var previous = State;
            Exited?.Invoke(previous);
            State = state;
            Entered?.Invoke(State);
            Changed?.Invoke(previous, State);
        }
    }
}
