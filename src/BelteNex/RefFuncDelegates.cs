/// <summary>
/// Declare Func-like delegates whose last parameter is passed by ref, for four, five or six
/// arguments.
/// </summary>
internal delegate TResult RefFourArgFunc<T1, T2, T3, T4, TResult>(T1 arg1, T2 arg2, T3 arg3, ref T4 arg4);

internal delegate TResult RefFiveArgFunc<T1, T2, T3, T4, T5, TResult>(T1 arg1, T2 arg2, T3 arg3, T4 arg4, ref T5 arg5);

internal delegate TResult RefSixArgFunc<T1, T2, T3, T4, T5, T6, TResult>(T1 arg1, T2 arg2, T3 arg3, T4 arg4, T5 arg5, ref T6 arg6);
