/*
 * Minimal logging contract for info messages and errors with exceptions.
 */
using System;

namespace BusinessAutomationPro.ApplicationLayer.Interfaces
{
    public interface ILogger
    {
        void Info(string message);
        void Error(string message, Exception ex);
    }
}
