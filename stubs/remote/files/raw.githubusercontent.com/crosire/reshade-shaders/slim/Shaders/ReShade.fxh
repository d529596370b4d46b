// Stand-in for the ReShade framework header ReShade.fxh (stubs/remote).
