using System.Threading;

namespace InFalsusPractice;

public sealed partial class GameTransport{
 /// <summary>
 /// The audio object's own lock word at AudioLockOffset (0 free, 1 held); the game's audio thread
 /// takes the same lock before it reads the command state.
 /// </summary>
 unsafe void LockAudio(){var word=(int*)(audio!.Pointer+AudioLockOffset);var spin=new SpinWait();while(Interlocked.CompareExchange(ref *word,1,0)!=0)spin.SpinOnce();}
 unsafe void UnlockAudio()=>Volatile.Write(ref *(int*)(audio!.Pointer+AudioLockOffset),0);
}
