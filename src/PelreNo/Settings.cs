/*
 * Holds the service name and description used by both the service and its installer.
 */
using System;

namespace PelreNo
{
    public class Settings
    {
        public static readonly String ServiceName = "Intel(R) EVDEVAN Service";

        public static readonly String Description = "Service for Intel(R) Kiosk Management System";
    }
}
