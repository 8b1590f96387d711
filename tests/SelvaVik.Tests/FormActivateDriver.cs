using System;
using System.Reflection;
using SelvaVik;
using Xunit;

// The BLE classes and the stand-ins keep static state, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SelvaVik.Tests
{
    /// <summary>
    /// Reaches the private controls, handlers and result flags of FormActivate.
    /// </summary>
    static class FormActivateDriver
    {
        const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance;

        public static FormActivate Create()
        {
            // The constructor loads the logo from the working folder, as the start command does.
            Environment.CurrentDirectory = AppDomain.CurrentDomain.BaseDirectory;
            return new FormActivate();
        }

        public static T Get<T>(FormActivate form, string field)
        {
            return (T)typeof(FormActivate).GetField(field, Private).GetValue(form);
        }

        public static void Call(FormActivate form, string method, params object[] arguments)
        {
            typeof(FormActivate).GetMethod(method, Private).Invoke(form, arguments);
        }
    }
}
