/*
 * Routes messages by string token between parts of the program that hold no reference to each
 * other. Subscribe files a callback under a token in one static registry for the whole process,
 * Unregister takes it out, and Publish calls each callback filed under that token with the given
 * argument. Subscribing again with an equal delegate is ignored.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Manager.Operations
{
    public static class Mediator
    {
        /// <summary>
        /// Keeps callbacks in subscription order; a token stays a key after its last callback is
        /// removed, so Publish then walks an empty list.
        /// </summary>
        static IDictionary<string, List<Action<Object>>> action_dict = new Dictionary<string, List<Action<object>>>();
        static IDictionary<string, List<Task<Object>>> task_dict = new Dictionary<string, List<Task<object>>>();

        public static void Subscribe(string token, Action<Object> callback)
        {
            // The first subscriber for a token creates its list, so later calls only append.
            if (action_dict.ContainsKey(token) == false)
            {
                var actionList = new List<Action<Object>>();
                actionList.Add(callback);
                action_dict.Add(token, actionList);
            }
            else
            {

                bool duplicate = false;

                // A duplicate is the same method on the same instance, so the same method on a
                // second instance is added.
                foreach (Action<Object> action in action_dict[token])
                {
                    if (action.Equals(callback))
                    {
                        duplicate = true;
                    }
                }

                if (!duplicate)
                {
                    action_dict[token].Add(callback);
                }
            }

        }

        /// <summary>
        /// Same scheme for tasks, but a duplicate is the very same Task object, compared by
        /// reference.
        /// </summary>
        public static void Subscribe(string token, Task<Object> callback)
        {
            if (task_dict.ContainsKey(token) == false)
            {
                var taskList = new List<Task<Object>>();
                taskList.Add(callback);
                task_dict.Add(token, taskList);
            }
            else
            {

                bool duplicate = false;

                foreach (Task<Object> task in task_dict[token])
                {
                    if (task == callback)
                    {
                        duplicate = true;
                    }
                }

                if(!duplicate)
                {
                    task_dict[token].Add(callback);
                }
            }

        }

        /// <summary>
        /// Remove drops the first equal delegate, meaning the same method on the same target; an
        /// unknown token or callback is ignored.
        /// </summary>
        public static void Unregister(string token, Action<Object> callback)
        {
            if (action_dict.ContainsKey(token) == true)
            {
                action_dict[token].Remove(callback);
            }
        }

        /// <summary>
        /// A token nobody subscribed to publishes nothing; args goes unchanged to every callback,
        /// and an exception from one stops the rest.
        /// </summary>
        public static void Publish(string token, object args)
        {
            if (action_dict.ContainsKey(token) == true)
            {
                // Callbacks run in subscription order, from a copy of the list, so one may subscribe
                // or unregister on this token.
                foreach (Action<Object> callback in action_dict[token].ToArray())
                    callback(args);
            }
        }
    }
}
