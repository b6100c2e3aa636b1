// Placeholder for BLocInDesign.jsx, the BLoc InDesign startup script. The real script is not part
// of this source; this file stands in its place so that the installer has it to copy.
