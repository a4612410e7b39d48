# Toy参数柜体工具: the portal stand-in's copy of the plugin's loader (stubs/portal).
require 'sketchup.rb'
require 'extensions.rb'

module Toy
  ext = SketchupExtension.new('Toy参数柜体工具', 'Toy_Suite/main')
  ext.version = "2.3.1"
  ext.creator = 'Toy'
  Sketchup.register_extension(ext, true)
end
