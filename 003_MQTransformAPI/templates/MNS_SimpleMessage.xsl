<?xml version="1.0" encoding="utf-8"?>
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
  <xsl:output method="html" encoding="utf-8"/>
  <xsl:template match="/">
    <html>
      <body>
        <h3><xsl:value-of select="//subject"/></h3>
        <p><xsl:value-of select="//text"/></p>
      </body>
    </html>
  </xsl:template>
</xsl:stylesheet>
