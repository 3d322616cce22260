// Stand-in for BepInEx's UnityInput: the keyboard as UnityEngine.Input reports it.
using UnityEngine;

namespace BepInEx
{
    public interface IInputSystem
    {
        bool GetKey(KeyCode key);
        bool GetKeyDown(KeyCode key);
    }

    public static class UnityInput
    {
        /// <summary>
        /// This always uses the legacy UnityEngine.Input, while BepInEx may pick the new Input
        /// System.
        /// </summary>
        public static IInputSystem Current { get; } = new EntradaUnity();

        private sealed class EntradaUnity : IInputSystem
        {
            public bool GetKey(KeyCode key) => Input.GetKey(key);
            public bool GetKeyDown(KeyCode key) => Input.GetKeyDown(key);
        }
    }
}
