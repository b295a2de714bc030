<?xml version="1.0" encoding="utf-8"?>
<!-- FEHost tree (Node Name Subfolder Page Image ContextMenuName) to the tree control's XML. -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
  <xsl:output method="xml" omit-xml-declaration="yes" />
  <xsl:template match="/Tree">
    <Tree>
      <xsl:apply-templates select="Node" />
    </Tree>
  </xsl:template>
  <xsl:template match="Node">
    <Node Text="{@Name}" Href="{@Subfolder}/{@Page}" Image="{@Image}" ContextMenuName="{@ContextMenuName}" Target="content">
      <xsl:apply-templates select="Node" />
    </Node>
  </xsl:template>
</xsl:stylesheet>
