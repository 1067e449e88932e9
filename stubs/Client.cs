/*
 * Stand-in for the game's API: the client-side interfaces the mod is handed (Vintagestory.API.Client),
 * with only the members it calls. StandInClient implements them.
 */
using System;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Client
{
    public interface ICoreClientAPI
    {
        ILogger Logger { get; }
        IAssetManager Assets { get; }
        long ElapsedMilliseconds { get; }
        IClientEventAPI Event { get; }
        IClientWorldAccessor World { get; }
        IModLoader ModLoader { get; }
        IChatCommandApi ChatCommands { get; }
        void ShowChatMessage(string message);
        T LoadModConfig<T>(string filename);
        void StoreModConfig<T>(T data, string filename);
    }

    public interface IClientEventAPI
    {
        long RegisterGameTickListener(Action<float> onGameTick, int millisecondInterval);
        void UnregisterGameTickListener(long listenerId);
        long RegisterCallback(Action<float> onDelayedCallback, int millisecondDelay);
    }

    public interface IClientPlayer
    {
        EntityPlayer Entity { get; }
    }

    public interface IClientWorldAccessor
    {
        IClientPlayer Player { get; }
        IBlockAccessor BlockAccessor { get; }
        IGameCalendar Calendar { get; }
        int SeaLevel { get; }
        ILoadedSound LoadSound(SoundParams param);
        Entity[] GetEntitiesAround(Vec3d position, float horRange, float vertRange, Func<Entity, bool> matches = null);
    }
}
