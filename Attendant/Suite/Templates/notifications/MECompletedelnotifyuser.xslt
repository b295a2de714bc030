<?xml version="1.0" encoding="utf-8"?>
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
  <xsl:output method="text" encoding="utf-8"/>
  <xsl:template match="/properties">Subject: Quarantined email deleted: <xsl:value-of select="itemsubject"/>
Content-Type: text/plain; charset=utf-8

An email addressed to you was deleted from quarantine on <xsl:value-of select="longdate"/> at <xsl:value-of select="time24"/>.

From: <xsl:value-of select="itemsendername"/>
Subject: <xsl:value-of select="itemsubject"/>
Parts:
<xsl:for-each select="itemstructure/messageobject/bodyparts/part">  <xsl:value-of select="filename"/> (<xsl:value-of select="content-type"/>)
</xsl:for-each></xsl:template>
</xsl:stylesheet>
