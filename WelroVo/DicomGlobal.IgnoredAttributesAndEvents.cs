/*
 * Holds DicomGlobal's static helpers: lock-protected lists of ignored attribute tags and groups,
 * choosing a task scheduler and platform value, filling the UID lookup table by reflection, timer
 * cleanup at process exit, and lock-free event accessors. A tick callback raises a counter and
 * passes it to subscribers of the internal event. Most remaining members are properties that
 * expose static fields under different names. IsEncrypted checks a file's leading bytes against a
 * fixed header.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using WelroVo.Delegates;
using WelroVo.Enums;

namespace WelroVo
{
    public static partial class DicomGlobal
    {
        public static void IgnoreAttribute(int Group, int Element)
        {
            // Both numbers are cast to ushort before being combined into one tag value.
            var tag = DicomAttribute.MakeTag((ushort)Group, (ushort)Element);
            // The lock keeps the Contains check and the Add together, so concurrent callers cannot
            // both add the same tag; a repeated call leaves the list unchanged.
            lock (IgnoredAttributes)
            {
                if (IgnoredAttributes.Contains(tag))
                    return;
                IgnoredAttributes.Add(tag);
            }
        }

        public static void IgnoreAttributeGroup(ushort group)
        {
            var c = group;
            // Same pattern as IgnoreAttribute: a group already present is not added a second time.
            lock (IgnoredAttributeGroups)
            {
                if (IgnoredAttributeGroups.Contains(c))
                    return;
                IgnoredAttributeGroups.Add(c);
            }
        }

        internal static TaskScheduler ResolveScheduler(int threads = 0)
        {
            // Zero means use the global ThreadCount. For example, threads 0 with ThreadCount 1
            // gives an inline scheduler, while 4 returns the caller's current scheduler.
            if (threads == 0)
                threads = ThreadCount;
            if (threads == 1)
                return new InlineTaskScheduler();
            return TaskScheduler.Current;
        }

        private static Corner DetectPlatform()
        {
            // The Mono check comes first, so a Mono runtime yields West even on Linux or macOS,
            // where the OS checks would otherwise match.
            if (Type.GetType("Mono.Runtime") != null)
                return Corner.West;
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                return Corner.North;
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
                return Corner.East;
            if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
                return Corner.South;
            // Reached only when none of the checks above match.
            throw new DicomException(701, Environment.OSVersion.Platform.ToString());
        }

        private static void LoadUidDictionary()
        {
            // Each name is a nested type under the DicomUIDs namespace. Each of its public static
            // fields adds one entry mapping the field's value as text to the field's name.
            foreach (var name in new string[] { "ApplicationContexts", "FramesOfReference", "MetaSOPClasses", "SOPClasses", "TransferSyntaxes", "WellKnownInstances" })
            {
                FieldInfo[] fields = Assembly.GetExecutingAssembly().GetType(typeof(DicomGlobal).Namespace + ".DicomUIDs." + name).GetFields();
                for (int i = 0; i < fields.Length; i++)
                {
                    FieldInfo field = fields[i];
                    LookupTable.Add(field.GetValue(null).ToString(), field.Name);
                }
            }
        }

        private static void OnProcessExit(object sender, EventArgs args)
        {
            // Initialised is set before the timer is disposed, inside a lock on the DicomGlobal
            // type.
            Initialised = true;
            lock (typeof(DicomGlobal))
            {
                // Timer is set to null after disposal, so a later call does nothing to it.
                if (Timer != null)
                    Timer.Dispose();
                Timer = null;
            }
        }

        public static List<Keyword> DeidentifyInLog => DeidentifyKeywords;

        internal static event ChangeUidState MilliSecondEvent
        {
            add
            {
                ChangeUidState previous;
                ChangeUidState current = milliSecondHandler;
                // Lock-free subscription: the combined delegate is stored only if the field still
                // holds the value read. If another thread changed it, the loop retries with the
                // newer value, so no concurrent add or remove is lost.
                do
                {
                    previous = current;
                    current = Interlocked.CompareExchange(ref milliSecondHandler, (ChangeUidState)Delegate.Combine(previous, value), previous);
                }
                while (current != previous);
            }
            remove
            {
                ChangeUidState previous;
                ChangeUidState current = milliSecondHandler;
                do
                {
                    previous = current;
                    current = Interlocked.CompareExchange(ref milliSecondHandler, (ChangeUidState)Delegate.Remove(previous, value), previous);
                }
                while (current != previous);
            }
        }

        internal static void RaiseMillisecondTick(object state)
        {
            // The counter is raised before the handler runs, so subscribers receive the new value.
            // The first tick passes 1 if it starts at 0.
            ActiveOperations++;
            // The null-conditional call skips the invoke when there are no subscribers.
            milliSecondHandler?.Invoke(ActiveOperations);
        }

        public static event ChangeUidHandler OnChangeUid
        {
            add
            {
                ChangeUidHandler previous;
                ChangeUidHandler current = changeUidHandler;
                do
                {
                    previous = current;
                    current = Interlocked.CompareExchange(ref changeUidHandler, (ChangeUidHandler)Delegate.Combine(previous, value), previous);
                }
                while (current != previous);
            }
            remove
            {
                ChangeUidHandler previous;
                ChangeUidHandler current = changeUidHandler;
                do
                {
                    previous = current;
                    current = Interlocked.CompareExchange(ref changeUidHandler, (ChangeUidHandler)Delegate.Remove(previous, value), previous);
                }
                while (current != previous);
            }
        }

        public static bool ShowTextBoxForPresentationStates 
        {
            get { return enableLogging; }
            set { enableLogging = value; }
        }

        public static bool ShowShadowForPresentationStates
        {
            get { return showShadow; }
            set { showShadow = value; }
        }

        public static int ShadowWidthForPresentationStates
        {
            get { return shadowWidth; }
            set { shadowWidth = value; }
        }

        public static bool DrawArrowForPSAnchor
        {
            get { return drawArrow; }
            set { drawArrow = value; }
        }

        /// <summary>
        /// Returns the tick counter maintained by RaiseMillisecondTick.
        /// </summary>
        internal static int ElapsedMillseconds { get { return ActiveOperations; } }

        public static int MaximumNesting
        {
            get { return maxRetries; }
            set { maxRetries = value; }
        }

        public static string CurrentLogFileName { get { return ProductName2; } }

        public static AddressFamily DefaultIpAddressFamily { get { return addressFamily; } set { addressFamily = value; } }

        public static Font PresentationStateFont { get { return defaultFont; } set { defaultFont = value; } }

        public static TimeSpan DisplayCacheTime { get { return connectionTimeout; } set { connectionTimeout = value; } }

        public static bool IsEncrypted(String Filename)
        {
            var Header = new Byte[] { 0x30, 0x80, 0x06, 0x09, 0x2A, 0x86, 0x48, 0x86, 0xF7, 0x0D, 0x01, 0x07, 0x03 };
            var f = DicomHelpers.CreateByteArray(Header.Length);
            // Reads at most Header.Length bytes from the file's start. The stream is closed as
            // soon as that read ends.
            using (var s = File.OpenRead(Filename)) s.Read(f, 0, Header.Length);
            // Returns false at the first byte that differs. True only when all bytes match the
            // header.
            for (int i = 0; i < Header.Length; ++i)
                if (f[i] != Header[i])
                    return false;

            return true;
        }
    }
}
