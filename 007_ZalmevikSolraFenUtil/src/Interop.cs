/*
 * Keeps a per-object reference count in a shared static table, and calls native functions through
 * raw pointers. AddRef and Release raise and lower the count stored in m_count, and Release drops
 * an object's entry once its count reaches zero. Invoke uses Reflection.Emit to build a one-off
 * global method that loads each argument and the function pointer as constants and makes an
 * stdcall indirect call, then runs that method by reflection. OffsetIntPtr does pointer arithmetic
 * at the width of the running process.
 */
using System;
using System.Collections;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.InteropServices;

namespace Zalmevik.SolraFen.Util
{
    public class Interop
    {
        /// <summary>
        /// Hashtable keys match by Equals and GetHashCode, so equal objects share one count;
        /// calling AddRef(x) twice stores 2.
        /// </summary>
        public static void AddRef(object obj)
        {
            if (m_count.Contains(obj))
            {
                m_count[obj] = ((int)m_count[obj]) + 1;
            }
            else
            {
                m_count.Add(obj, 1);
            }

        }

        /// <summary>
        /// An object that was never added is ignored. Because the entry is removed at zero, a count
        /// of 2 needs two calls before it disappears, and a later AddRef starts again at 1.
        /// </summary>
        public static void Release(object obj)
        {
            if (!m_count.Contains(obj))
            {
                return;
            }

            m_count[obj] = ((int)m_count[obj]) - 1;

            if (((int)m_count[obj]) == 0)
            {
                m_count.Remove(obj);
            }
        }

        /// <summary>
        /// Each call defines a new dynamic assembly in the current AppDomain. Every argument is
        /// pushed as a constant at the native pointer width to match the IntPtr call signature, and
        /// the int result comes back boxed.
        /// </summary>
        public static object Invoke(IntPtr func, IntPtr[] param)
        {
            AssemblyName name = new AssemblyName();
            name.Name = "zalmevik";

            Type reType = typeof(int);
            AssemblyBuilder assembly = AppDomain.CurrentDomain.DefineDynamicAssembly(name, AssemblyBuilderAccess.Run);
            ModuleBuilder module = assembly.DefineDynamicModule("tempModule");
            MethodBuilder tempFunction = module.DefineGlobalMethod("DotheDirtyWork", MethodAttributes.Public | MethodAttributes.Static, reType, null);

            ILGenerator il = tempFunction.GetILGenerator();
            foreach (IntPtr p in param)
            {
                // Each argument is pushed at the native pointer width so no address is truncated.
                if (IntPtr.Size == 4)
                {
                    il.Emit(OpCodes.Ldc_I4, p.ToInt32());
                }
                else
                {
                    il.Emit(OpCodes.Ldc_I8, p.ToInt64());
                }
            }

            // The function pointer is pushed after all the arguments because calli takes its
            // target from the top of the stack. Only this push rejects pointer sizes other than 4
            // or 8.
            if (IntPtr.Size == 4)
            {
                il.Emit(OpCodes.Ldc_I4, func.ToInt32());
            }
            else if (IntPtr.Size == 8)
            {
                il.Emit(OpCodes.Ldc_I8, func.ToInt64());
            }
            else
            {
                throw new PlatformNotSupportedException();
            }

            // The call signature lists one IntPtr for each pushed argument; an empty param array
            // makes a call with no arguments.
            Type[] types = new Type[param.Length];
            for (int i = 0; i < param.Length; i++)
            {
                types[i] = typeof(IntPtr);
            }

            il.EmitCalli(OpCodes.Calli, CallingConvention.StdCall, reType, types);
            il.Emit(OpCodes.Ret);

            // Global methods become callable only after CreateGlobalFunctions, so GetMethod must
            // come after it.
            module.CreateGlobalFunctions();

            MethodInfo invoke = module.GetMethod("DotheDirtyWork");
            return invoke.Invoke(null, null);
        }

        /// <summary>
        /// For example, ptr 0x1000 with offset 16 gives 0x1010, and a negative offset moves
        /// backward.
        /// </summary>
        public static IntPtr OffsetIntPtr(IntPtr ptr, int offset)
        {
            if (IntPtr.Size != 4)
            {
                return new IntPtr(ptr.ToInt64() + ((long)offset));
            }
            else
            {
                return new IntPtr(ptr.ToInt32() + offset);
            }
        }

        static Hashtable m_count = new Hashtable();
    }   
}
