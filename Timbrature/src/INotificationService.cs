/*
 * Local notification contract: show now or at a given time, and cancel by id or all at once.
 */
using System;

namespace Timbrature
{
    public interface INotificationService
    {
        void Show(string title, string body, int id = 0);
        void Show(string title, string body, int id, DateTime notifyTime);
        void Cancel(int id);
        void CancelAll();
    }
}
