/*
 * Declares the two install hooks: one takes a GameContext, the other takes AppServices.
 */
using HeadPoper.Core.Flow;
using HeadPoper.Progression;
using UnityEngine;

namespace HeadPoper.Core
{
    public interface IGameModule
    {
        void Install(GameContext context);
    }

    public interface IPersistentModule
    {
        void Install(AppServices app);
    }
}
