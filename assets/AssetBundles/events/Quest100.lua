-- クエスト100「きんかをとどける」の説明 (ジャーナルが表示する)
return function()
	if event:completed() then
		event:text("むらびとに金貨をとどけた。")
	else
		event:text("むらびとが、ちかどうで金貨をなくしてしまった。\n金貨を見つけて、むらびとにとどけよう。")
	end
end
