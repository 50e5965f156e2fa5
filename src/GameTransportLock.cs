namespace InFalsusPractice;

public sealed partial class GameTransport{
 void LockAudio(){}
 void UnlockAudio(){}
}
