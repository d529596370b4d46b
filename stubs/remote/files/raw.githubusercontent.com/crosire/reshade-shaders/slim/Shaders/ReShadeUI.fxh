// Stand-in for the ReShade framework header ReShadeUI.fxh (stubs/remote).
