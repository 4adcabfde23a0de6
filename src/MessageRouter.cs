/*
 * Routes messages to handlers keyed by the compile-time type T of the message, not its runtime
 * type. Send calls every synchronous handler registered with Register, in registration order.
 * Asynchronous handlers are wrapped as IAsyncAction objects. SendAsync runs them one after
 * another, starting from the newest registration, and stops the chain when a bool-returning
 * handler yields true. Both handler tables are locked while they change, and senders iterate over
 * a copy, so a handler can register more handlers without disturbing the send in progress.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace home_file_manager
{
    public class MessageRouter
    {
        /// <summary>
        /// Each list holds Action&lt;T&gt; delegates for its key type T, and Send relies on that to
        /// cast them back.
        /// </summary>
        private readonly Dictionary<Type, List<Delegate>> _actions = new Dictionary<Type, List<Delegate>>();
        private readonly Dictionary<Type, List<IAsyncAction>> _actionsAsync = new Dictionary<Type, List<IAsyncAction>>();

        /// <summary>
        /// Duplicates are not checked, so registering the same delegate twice makes Send call it
        /// twice.
        /// </summary>
        public void Register<T>(Action<T> action)
        {
            var type = typeof(T);
            lock (_actions)
            {
                if (!_actions.ContainsKey(type))
                {
                    _actions.Add(type, new List<Delegate>());
                }
                _actions[type].Add(action);
            }
        }

        public void Send<T>(T message)
        {
            var type = typeof(T);
            List<Delegate> actions;
            lock (_actions)
            {
                if (!_actions.ContainsKey(type))
                {
                    return;
                }
                // Copying under the lock lets the handlers run without holding it. A handler
                // registered during this send is reached only by later sends.
                actions = new List<Delegate>(_actions[type]);
            }

            foreach (var action in actions)
            {
                ((Action<T>)action)(message);
            }
        }

        public void RegisterAsync<T>(Func<T, Task> action)
        {
            // The Task of this handler is awaited, but its result never stops the chain, because
            // AsyncActionVoid always reports false.
            this.RegisterAsyncImpl<T>(new AsyncActionVoid<T>(action));
        }

        /// <summary>送信結果が必要な場合に利用する。結果が true の場合はこれ以降のメッセージ送信を行わない。</summary>
        public void RegisterAsync<T>(Func<T, Task<bool>> action)
        {
            this.RegisterAsyncImpl<T>(new AsyncActionBool<T>(action));
        }

        /// <summary>
        /// Removal builds a fresh wrapper and relies on its value equality, which compares the
        /// wrapped delegates. The same method and target removes one matching entry, and an unknown
        /// type or handler is ignored. Void and bool wrappers never compare equal, so the overload
        /// must match the one used to register.
        /// </summary>
        public void UnregisterAsync<T>(Func<T, Task> action)
        {
            this.UnregisterAsyncImpl<T>(new AsyncActionVoid<T>(action));
        }

        public void UnregisterAsync<T>(Func<T, Task<bool>> action)
        {
            this.UnregisterAsyncImpl<T>(new AsyncActionBool<T>(action));
        }

        public async Task SendAsync<T>(T message)
        {
            var type = typeof(T);
            List<IAsyncAction> actions;

            lock (_actionsAsync)
            {
                if (!_actionsAsync.ContainsKey(type))
                {
                    return;
                }
                actions = new List<IAsyncAction>(_actionsAsync[type]);
            }

            // 最後に登録されたものから実行する
            actions.Reverse();
            // Example: for handlers registered A, B, C, the order is C, B, A. If B returns true, A
            // never runs and SendAsync completes.
            foreach (var action in actions)
            {
                if (await action.Execute(message))
                {
                    return;
                }
            }
        }

        private void RegisterAsyncImpl<T>(IAsyncAction action)
        {
            var type = typeof(T);
            lock (_actionsAsync)
            {
                if (!_actionsAsync.ContainsKey(type))
                {
                    _actionsAsync.Add(type, new List<IAsyncAction>());
                }
                _actionsAsync[type].Add(action);
            }
        }

        private void UnregisterAsyncImpl<T>(IAsyncAction action)
        {
            var type = typeof(T);
            lock (_actionsAsync)
            {
                if (_actionsAsync.ContainsKey(type))
                {
                    _actionsAsync[type].Remove(action);
                }
            }
        }

        /// <summary>
        /// Hides the handler's T behind an object parameter so that handlers for one key type can
        /// share one list. The result of Execute tells SendAsync whether to stop.
        /// </summary>
        private interface IAsyncAction
        {
            Task<bool> Execute(object message);
        }

        private class AsyncActionVoid<T> : IAsyncAction, IEquatable<AsyncActionVoid<T>>
        {
            private readonly Func<T, Task> _action;

            public AsyncActionVoid(Func<T, Task> action)
            {
                _action = action;
            }

            public bool Equals(AsyncActionVoid<T> that)
            {
                if (that is null)
                {
                    return false;
                }
                if (ReferenceEquals(this, that))
                {
                    return true;
                }
                // Delegate equality compares target and method, so two wrappers made from the same
                // method group on the same instance are equal.
                return _action == that._action;
            }

            public override bool Equals(object other)
            {
                return this.Equals(other as AsyncActionVoid<T>);
            }

            public override int GetHashCode()
            {
                return HashCode.Combine(typeof(T), _action);
            }

            public static bool operator ==(AsyncActionVoid<T> self, AsyncActionVoid<T> that)
            {
                if (ReferenceEquals(self, that))
                {
                    return true;
                }
                if (self is null || that is null)
                {
                    return false;
                }
                return self.Equals(that);
            }

            public static bool operator !=(AsyncActionVoid<T> self, AsyncActionVoid<T> that)
            {
                return !(self == that);
            }

            public async Task<bool> Execute(object message)
            {
                // The cast holds because the wrapper is stored under typeof(T), and SendAsync
                // passes only messages of that key type.
                await this._action.Invoke((T)message);
                return false;
            }
        }

        private class AsyncActionBool<T> : IAsyncAction, IEquatable<AsyncActionBool<T>>
        {
            private readonly Func<T, Task<bool>> _action;

            public AsyncActionBool(Func<T, Task<bool>> action)
            {
                _action = action;
            }

            public bool Equals(AsyncActionBool<T> that)
            {
                if (that is null)
                {
                    return false;
                }
                if (ReferenceEquals(this, that))
                {
                    return true;
                }
                return _action == that._action;
            }

            public override bool Equals(object other)
            {
                return this.Equals(other as AsyncActionBool<T>);
            }

            public override int GetHashCode()
            {
                return HashCode.Combine(typeof(T), _action);
            }

            public static bool operator ==(AsyncActionBool<T> self, AsyncActionBool<T> that)
            {
                if (ReferenceEquals(self, that))
                {
                    return true;
                }
                if (self is null || that is null)
                {
                    return false;
                }
                return self.Equals(that);
            }

            public static bool operator !=(AsyncActionBool<T> self, AsyncActionBool<T> that)
            {
                return !(self == that);
            }

            public async Task<bool> Execute(object message)
            {
                return await this._action.Invoke((T)message);
            }
        }
    }
}
