// Stand-in for the LumeniteFX motion-estimation shader (stubs/remote).
technique Lumenite_Kernel {}
