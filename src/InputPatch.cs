using System;
using HarmonyLib;

namespace CardTable
{
    // A click goes to the deck or a pile, not to moving the camera.
    //
    // After InputManager.Update, while the mouse is over the window,
    // IsMouseButton0Down is set back to false, so whatever reads the
    // InputManager does not see the press.
    [HarmonyLib.HarmonyPatch(typeof(InputManager), "Update")]
    internal static class InputPatch
    {
        /// <summary>
        /// Built once at load, so the property setter is looked up by reflection only once and not
        /// on every frame.
        /// </summary>
        private static readonly Action<InputManager, bool> SetMouse0Down = Setter("IsMouseButton0Down");

        private static Action<InputManager, bool> Setter(string property)
        {
            return (Action<InputManager, bool>)Delegate.CreateDelegate(typeof(Action<InputManager, bool>),
                AccessTools.PropertySetter(typeof(InputManager), property));
        }

        /// <summary>
        /// A postfix, so the game's Update has already set the press. Only button 0 is cleared
        /// here.
        /// </summary>
        private static void Postfix(InputManager __instance)
        {
            if (TableWindow.IsMouseOver)
            {
                SetMouse0Down(__instance, false);
            }
        }
    }
}
