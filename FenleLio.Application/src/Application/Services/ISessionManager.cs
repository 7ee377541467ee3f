/*
 * Exposes a SessionExpired event alongside an ExpireSession method.
 */
using System;

namespace Application.Services
{
    public interface ISessionManager
    {
        event EventHandler SessionExpired;

        void ExpireSession();
    }
}
