-- Reads the startup map that the launcher leaves in the configuration folder.
local receipt = g_resources.readFileContents('/launcher-minimap.json')

function init()
  if receipt then
    g_minimap.loadOtmm('/minimap.otmm')
  end
end
