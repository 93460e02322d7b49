SELECT TOP 5 cs(User-Agent) AS browsername, COUNT(*) AS requestcount, MUL(PROPCOUNT(*), 100.0) AS requestpercentage
INTO %outfilepath%
FROM %logfilepath%
WHERE cs-uri-stem IS NOT NULL %whereclause%
GROUP BY browsername
ORDER BY requestcount DESC, browsername
