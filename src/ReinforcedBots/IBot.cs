using UnityEngine;

namespace ReinforcedBots
{
    // What the mod asks of every robot it drives, whatever its body.
    public interface IBot
    {
        GameObject Root { get; }
        bool Alive { get; }
        // put it on its feet at a point on the ground, facing a heading in degrees
        void Stand(Vector3 ground, float yaw);
        // one physics step: observe, think when it is time, act
        void FixedTick(float dt);
    }
}
