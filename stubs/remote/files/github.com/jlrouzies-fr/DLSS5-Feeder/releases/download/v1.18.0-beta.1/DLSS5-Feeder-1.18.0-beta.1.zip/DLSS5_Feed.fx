// Stand-in for the DLSS5-Feeder shader (stubs/remote).
technique DLSS5_Feed {}
