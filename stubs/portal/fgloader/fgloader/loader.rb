# fgloader: the portal stand-in's copy of the loader that the repair installs (stubs/portal).
module FGLoader
  VERSION = '1.0.0'
end
