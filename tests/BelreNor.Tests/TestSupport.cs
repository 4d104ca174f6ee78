/*
 * Test helpers that reach into the program's non-public state by reflection and start or stop a
 * windowless agent. Priv reads and writes fields and invokes methods by name, and polls a
 * condition until a deadline. TestHost stores a service PIN before creating the agent and waits
 * until the agent reports an MQTT subscription. Stop shuts the agent down and then clears the
 * stored PIN.
 */
using System;
using System.Reflection;
using System.Threading;

namespace BelreNor.Tests
{
    /// <summary>Reaches the program's private members the way its own code does.</summary>
    internal static class Priv
    {
        /// <summary>
        /// Covers instance and static, public and non-public members, so one lookup on the runtime
        /// type finds the program's private members too.
        /// </summary>
        const BindingFlags Flags = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

        public static T Get<T>(object target, string field)
        {
            return (T)target.GetType().GetField(field, Flags).GetValue(target);
        }

        public static void Set(object target, string field, object value)
        {
            target.GetType().GetField(field, Flags).SetValue(target, value);
        }

        public static object Call(object target, string method, params object[] args)
        {
            // Passing a Type, as with typeof(BelreNorApp) and IsRunAsAdmin, selects a static
            // method, which is then invoked with a null instance.
            Type type = target as Type ?? target.GetType();
            try
            {
                return type.GetMethod(method, Flags).Invoke(target is Type ? null : target, args);
            }
            catch (TargetInvocationException ex)
            {
                // Unwraps the reflection wrapper so a test sees the called method's own exception.
                throw ex.InnerException;
            }
        }

        public static bool WaitUntil(Func<bool> condition, int timeoutMs)
        {
            // Checks every 50 ms until the deadline, then checks once more, so a condition that
            // turns true at the deadline still counts.
            DateTime end = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            while (DateTime.UtcNow < end)
            {
                if (condition()) return true;
                Thread.Sleep(50);
            }
            return condition();
        }
    }
}

namespace BelreNor.Tests
{
    internal static class TestHost
    {
        /// <summary>An agent (no window) with the given service PIN, registered on the broker.</summary>
        public static BelreNorApp StartAgent(string servicePin)
        {
            // The PIN is stored before the agent is constructed, so it is already in place when
            // the agent starts.
            HostConfig.SaveServicePin(servicePin);
            var agent = new BelreNorApp(true);
            // Waits up to 20 s for the agent's own subscription flag and turns a miss into a
            // TimeoutException.
            if (!Priv.WaitUntil(() => Priv.Get<bool>(agent, "hostMqttSubscribed"), 20000))
                throw new TimeoutException("host never subscribed");
            return agent;
        }

        public static void Stop(BelreNorApp host)
        {
            host.GracefulShutdownHost();
            // Runs after shutdown and leaves the stored service PIN empty.
            HostConfig.SaveServicePin("");
        }
    }
}
