# Toy参数柜体工具: the portal stand-in's copy of the plugin (stubs/portal).
module Toy
  UI.menu('Plugins').add_item('Toy参数柜体工具') { UI.messagebox('Toy参数柜体工具 2.3.1') }
end
