/*
 * Wraps one MoonSharp script. Values are exchanged through its globals, code is run directly, or a
 * chunk that returns a function is turned into a resumable coroutine. The coroutine calls need
 * CompileCoroutine and then CreateCoroutine before Resume, Finished or Suspended.
 */
using MoonSharp.Interpreter;
using System;

namespace Carving
{
	// Lua管理.
	public class LuaManager
	{
		private readonly Script script;
		private DynValue function;
		private DynValue coroutine;

		public LuaManager()
		{
			script = new Script();
		}

		/// <summary>
		/// Registers the types in the given type's assembly that are marked as MoonSharp user data,
		/// leaving out extension types.
		/// </summary>
		public static void Initialize( Type type )
		{
			UserData.RegisterAssembly( type.Assembly, false );
		}

		public void Import< T >( string name, T instance )
		{
			script.Globals[ name ] = instance;
		}

		public T Export< T >( string name )
		{
			return (T)script.Globals[ name ];
		}

		public DynValue Compile( string code )
		{
			return script.DoString( code );
		}

		public void CompileCoroutine( string code )
		{
			function = script.DoString( code );
		}

		public void CreateCoroutine()
		{
			coroutine = script.CreateCoroutine( function );
		}

		public DynValue Resume( params object[] args )
		{
			return coroutine.Coroutine.Resume( args );
		}

		public bool Finished()
		{
			return coroutine.Coroutine.State == CoroutineState.Dead;
		}

		public bool Suspended()
		{
			return coroutine.Coroutine.State == CoroutineState.Suspended;
		}
	}
}
