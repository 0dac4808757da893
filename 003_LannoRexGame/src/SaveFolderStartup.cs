/*
 * Before the first scene loads, runs SaveFolderMove on the persistent data folder and sends its
 * messages to the Unity log. Any exception is logged as a warning so startup carries on.
 */
using System;
using LannoRex.Core;
using UnityEngine;

namespace LannoRex.Game
{
    internal static class SaveFolderStartup
    {
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void MoveOldSaves()
        {
            try
            {
                SaveFolderMove.Run(Application.persistentDataPath, message => Debug.Log("[LannoRex] " + message));
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[LannoRex] The old save folder could not be moved: " + ex.Message);
            }
        }
    }
}
